// Stand-in for Unity's player loop (not Unity): the live world, the lifecycle messages and the frame order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal sealed class Messages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationPause, OnApplicationFocus, OnApplicationQuit;
        public int Order;

        public static Messages For(Type type)
        {
            if (!cache.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationPause = Find(type, "OnApplicationPause", typeof(bool)),
                    OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool)),
                    OnApplicationQuit = Find(type, "OnApplicationQuit")
                };
                DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                m.Order = order != null ? order.order : 0;
                cache[type] = m;
            }

            return m;
        }

        private static MethodInfo Find(Type type, string name, params Type[] parameters)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, Flags, null, parameters, null);
                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }
    }

    internal static partial class Engine
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<ScriptableObject> scriptables = new List<ScriptableObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static bool quitSent;

        internal static int LiveCount => gameObjects.Count;

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
        }

        internal static void Register(ScriptableObject so)
        {
            scriptables.Add(so);
            Send(so, Messages.For(so.GetType()).Awake);
            Send(so, Messages.For(so.GetType()).OnEnable);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            for (int i = 0; i < gameObjects.Count; i++)
            {
                if (!gameObjects[i].destroyed)
                {
                    yield return gameObjects[i];
                }
            }
        }

        internal static object Send(Object target, MethodInfo method, object argument = null)
        {
            if (method == null || (!ReferenceEquals(target, null) && target.destroyed))
            {
                return null;
            }

            try
            {
                return method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static Component Attach(GameObject go, Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            if (c is Transform t)
            {
                if (go.components.Count == 0)
                {
                    go.components.Add(t);
                }
                else
                {
                    ReplaceTransform(go.transform, t);
                }

                return c;
            }

            go.components.Add(c);
            if (c is MonoBehaviour mb)
            {
                int order = Messages.For(type).Order;
                int index = behaviours.Count;
                while (index > 0 && Messages.For(behaviours[index - 1].GetType()).Order > order)
                {
                    index--;
                }

                behaviours.Insert(index, mb);
            }

            return c;
        }

        private static void ReplaceTransform(Transform old, Transform t)
        {
            t.localPositionValue = old.localPositionValue;
            t.localRotationValue = old.localRotationValue;
            t.localScaleValue = old.localScaleValue;
            t.parentTransform = old.parentTransform;
            t.children.AddRange(old.children);
            foreach (Transform child in t.children)
            {
                child.parentTransform = t;
            }

            if (old.parentTransform != null)
            {
                List<Transform> siblings = old.parentTransform.children;
                siblings[siblings.IndexOf(old)] = t;
            }

            old.children.Clear();
            old.destroyed = true;
            t.owner.components[0] = t;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: cannot add " + (type != null ? type.Name : "null") + " to " + go.name);
                return null;
            }

            if (typeof(Transform).IsAssignableFrom(type) && type.IsInstanceOfType(go.transform))
            {
                return go.transform;
            }

            // Only the first type named by each RequireComponent is added here. Unity also adds
            // the second and third types the attribute can name.
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (require.m_Type0 != null && go.GetComponent(require.m_Type0) == null)
                {
                    AddComponent(go, require.m_Type0);
                }
            }

            Component c = Attach(go, type);
            if (c is MonoBehaviour mb && go.activeInHierarchy)
            {
                Wake(mb);
            }

            return c;
        }

        private static void Wake(MonoBehaviour mb)
        {
            Messages m = Messages.For(mb.GetType());
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, m.Awake);
            }

            if (mb.enabled && !mb.onEnableCalled && !mb.destroyed && mb.owner.activeInHierarchy)
            {
                mb.onEnableCalled = true;
                Send(mb, m.OnEnable);
                if (!mb.started)
                {
                    pendingStart.Add(mb);
                }
            }
        }

        private static void Sleep(MonoBehaviour mb)
        {
            mb.StopAllCoroutines();
            if (mb.onEnableCalled)
            {
                mb.onEnableCalled = false;
                Send(mb, Messages.For(mb.GetType()).OnDisable);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is MonoBehaviour mb && mb.awoken && !mb.destroyed && mb.owner.activeInHierarchy)
            {
                if (mb.enabled)
                {
                    Wake(mb);
                }
                else if (mb.onEnableCalled)
                {
                    mb.onEnableCalled = false;
                    Send(mb, Messages.For(mb.GetType()).OnDisable);
                }
            }
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool active = go.activeInHierarchy;
            if (active != wasActive)
            {
                Propagate(go, active);
            }
        }

        private static void Propagate(GameObject go, bool active)
        {
            if (go.destroyed || go.activeInHierarchy != active)
            {
                return;
            }

            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (active)
                    {
                        Wake(mb);
                    }
                    else
                    {
                        Sleep(mb);
                    }
                }
            }

            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelfFlag)
                {
                    Propagate(child.gameObject, active);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (mb.owner == null || !mb.owner.activeInHierarchy || mb.destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }

            Coroutine c = new Coroutine(mb, routine);
            mb.coroutines.Add(c);
            coroutines.Add(c);
            c.Advance();
            return c;
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }

            if (obj is GameObject go)
            {
                go.transform.parentTransform?.children.Remove(go.transform);
                Finish(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    Sleep(mb);
                    if (mb.awoken)
                    {
                        Send(mb, Messages.For(mb.GetType()).OnDestroy);
                    }
                }

                c.destroyed = true;
                c.owner?.components.Remove(c);
            }
            else
            {
                if (obj is ScriptableObject so)
                {
                    Send(so, Messages.For(so.GetType()).OnDisable);
                    Send(so, Messages.For(so.GetType()).OnDestroy);
                    scriptables.Remove(so);
                }

                obj.destroyed = true;
            }
        }

        private static void Finish(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    Sleep(mb);
                    if (mb.awoken)
                    {
                        Send(mb, Messages.For(mb.GetType()).OnDestroy);
                    }
                }
            }

            foreach (Transform child in go.transform.children.ToArray())
            {
                Finish(child.gameObject);
            }

            foreach (Component c in go.components)
            {
                c.destroyed = true;
            }

            go.destroyed = true;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> found = new List<Object>();
            bool wantsObjects = type.IsAssignableFrom(typeof(GameObject));
            for (int i = 0; i < gameObjects.Count && !(firstOnly && found.Count > 0); i++)
            {
                GameObject go = gameObjects[i];
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }

                if (wantsObjects)
                {
                    found.Add(go);
                }

                foreach (Component c in go.components)
                {
                    if (!c.destroyed && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }

            foreach (ScriptableObject so in scriptables)
            {
                if (!so.destroyed && type.IsInstanceOfType(so))
                {
                    found.Add(so);
                }
            }

            return found;
        }

        /// <summary>
        /// The frame has no fixed-timestep pass: FixedUpdate is neither looked up by Messages nor
        /// called. Unity runs FixedUpdate before Update.
        /// </summary>
        internal static void Step(float seconds)
        {
            Time.Advance(seconds);
            Input.BeginFrame();
            Bootstrap.RunAfterSceneLoad();

            MonoBehaviour[] starting = pendingStart.ToArray();
            pendingStart.Clear();
            Array.Sort(starting, (a, b) => Messages.For(a.GetType()).Order.CompareTo(Messages.For(b.GetType()).Order));
            foreach (MonoBehaviour mb in starting)
            {
                if (!mb.started && mb.onEnableCalled && !mb.destroyed)
                {
                    mb.started = true;
                    if (Send(mb, Messages.For(mb.GetType()).Start) is IEnumerator routine)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }

            MonoBehaviour[] running = behaviours.ToArray();
            Run(running, false);
            ResumeCoroutines(false);
            Run(running, true);
            ResumeCoroutines(true);

            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                if (pendingDestroy[i].Value <= Time.time)
                {
                    Object obj = pendingDestroy[i].Key;
                    pendingDestroy.RemoveAt(i--);
                    if (obj)
                    {
                        DestroyNow(obj);
                    }
                }
            }

            if (Application.quitRequested && !quitSent)
            {
                // Unlike Unity, no OnDisable or OnDestroy follows OnApplicationQuit here, and Step
                // itself carries on with its usual cleanup instead of ending the loop.
                quitSent = true;
                foreach (MonoBehaviour mb in behaviours.ToArray())
                {
                    if (mb.awoken)
                    {
                        Send(mb, Messages.For(mb.GetType()).OnApplicationQuit);
                    }
                }

                PlayerPrefs.Save();
            }

            gameObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            Input.EndFrame();
        }

        private static void Run(MonoBehaviour[] running, bool late)
        {
            foreach (MonoBehaviour mb in running)
            {
                if (mb.started && mb.onEnableCalled && !mb.destroyed)
                {
                    Messages m = Messages.For(mb.GetType());
                    Send(mb, late ? m.LateUpdate : m.Update);
                }
            }
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Ready(endOfFrame))
                {
                    c.Advance();
                }
            }

            coroutines.RemoveAll(c => c.finished);
        }

        internal static void Reset()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed && go.transform.parentTransform == null)
                {
                    DestroyNow(go);
                }
            }

            foreach (ScriptableObject so in scriptables.ToArray())
            {
                DestroyNow(so);
            }

            gameObjects.Clear();
            scriptables.Clear();
            behaviours.Clear();
            pendingStart.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            quitSent = false;
        }
    }
}
