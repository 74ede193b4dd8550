// Stand-in for Unity's GameObject (not Unity): components, activation and lookups over the live world.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Engine.Attach(this, typeof(Transform));
            Engine.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null)
            {
                return;
            }

            for (int i = 0; i < components.Length; i++)
            {
                AddComponent(components[i]);
            }
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is stored here, while Unity rejects a tag that is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentTransform)
                {
                    if (!t.gameObject.activeSelfFlag)
                    {
                        return false;
                    }
                }

                return !destroyed;
            }
        }

        /// <summary>
        /// Always gives the active scene, unlike Unity, where this gives the scene that the object
        /// itself belongs to, which may be another loaded scene.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();

        /// <summary>
        /// Comparing with an undefined tag just returns false in this stub, whereas Unity also logs
        /// an error for it.
        /// </summary>
        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag || destroyed)
            {
                return;
            }

            bool before = activeInHierarchy;
            activeSelfFlag = value;
            Engine.ActivationChanged(this, before);
        }

        public Component AddComponent(Type componentType)
        {
            return Engine.AddComponent(this, componentType);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)Engine.AddComponent(this, typeof(T));
        }

        public Component GetComponent(Type type)
        {
            for (int i = 0; i < components.Count; i++)
            {
                Component c = components[i];
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }

            return null;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            GetComponents(result);
            return result.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            Collect(this, typeof(T), results);
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> result = new List<Component>();
            Collect(this, type, result);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return null;
            }

            Component own = GetComponent(type);
            if (own != null)
            {
                return own;
            }

            Transform t = transform;
            for (int i = 0; i < t.children.Count; i++)
            {
                GameObject child = t.children[i].gameObject;
                if (!includeInactive && !child.activeSelfFlag)
                {
                    continue;
                }

                Component found = child.GetComponentInChildren(type, includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(this, typeof(T), includeInactive, results);
            }
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> result = new List<Component>();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(this, type, includeInactive, result);
            }

            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInParent(typeof(T), includeInactive);
        }

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }

                Component found = go.GetComponent(type);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Collect(t.gameObject, typeof(T), result);
                }
            }

            return result.ToArray();
        }

        internal static void Collect<T>(GameObject go, Type type, List<T> results)
        {
            for (int i = 0; i < go.components.Count; i++)
            {
                Component c = go.components[i];
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    results.Add((T)(object)c);
                }
            }
        }

        private static void CollectInChildren<T>(GameObject go, Type type, bool includeInactive, List<T> results)
        {
            Collect(go, type, results);
            List<Transform> children = go.transform.children;
            for (int i = 0; i < children.Count; i++)
            {
                GameObject child = children[i].gameObject;
                if (includeInactive || child.activeSelfFlag)
                {
                    CollectInChildren(child, type, includeInactive, results);
                }
            }
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                if (go.name != first || !go.activeInHierarchy || (name[0] == '/' && go.transform.parentTransform != null))
                {
                    continue;
                }

                if (slash < 0)
                {
                    return go;
                }

                Transform found = go.transform.Find(path.Substring(slash + 1));
                if (found != null && found.gameObject.activeInHierarchy)
                {
                    return found.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws a UnityException
        /// for it.
        /// </summary>
        public static GameObject FindWithTag(string tag)
        {
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                if (go.tag == tag && go.activeInHierarchy)
                {
                    return go;
                }
            }

            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // Cylinder falls through to MeshCollider here, while Unity gives a cylinder primitive
            // a CapsuleCollider. Plane and Quad get MeshCollider as in Unity.
            string collider = type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Cube ? "BoxCollider" : type == PrimitiveType.Capsule ? "CapsuleCollider" : "MeshCollider";
            foreach (string typeName in new[] { "MeshFilter", "MeshRenderer", collider })
            {
                Type componentType = typeof(GameObject).Assembly.GetType("UnityEngine." + typeName);
                // A type missing from this assembly is quietly skipped, so the primitive can lack
                // components that Unity always adds.
                if (componentType != null)
                {
                    go.AddComponent(componentType);
                }
            }

            go.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return go;
        }
    }
}
