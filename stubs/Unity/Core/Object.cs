// Stand-in for Unity's UnityEngine.Object (not Unity): instance ids, the fake-null rule, Destroy, Instantiate, Find*.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? string.Empty; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        internal bool IsAlive => !destroyed;

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o == null)
            {
                return false;
            }

            return this == o;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed;
            bool yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.destroyed;
        }

        internal Object CloneMemberwise()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            return copy;
        }

        /// <summary>
        /// Unity throws when the name of a destroyed object is read; this getter still returns the
        /// stored name after Destroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                Engine.QueueDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here and the object goes straight to Engine.DestroyNow,
        /// while Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj)
            {
                Engine.DestroyNow(obj);
            }
        }

        /// <summary>
        /// Empty here, so the target is not kept across scene loads; Unity moves the object's root
        /// GameObject into a scene that survives loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static Object Instantiate(Object original)
        {
            return Engine.Instantiate(original, null, false);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Engine.Instantiate(original, parent, false);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Engine.Instantiate(original, parent, instantiateInWorldSpace);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Instantiate(original, position, rotation, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Engine.Instantiate(original, parent, false, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Instantiate(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Instantiate(original, null, false, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, false, position, rotation);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return First<T>(false);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return First<T>(includeInactive);
        }

        public static Object FindObjectOfType(Type type)
        {
            List<Object> found = Engine.FindAll(type, false, true);
            return found.Count > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return All<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return All<T>(includeInactive);
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Engine.FindAll(type, false, false).ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return First<T>(false);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return First<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return First<T>(false);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return First<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        /// <summary>
        /// sortMode is ignored, so results come in whatever order Engine.FindAll gives; Unity sorts
        /// them by instance ID when FindObjectsSortMode.InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return All<T>(false);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return All<T>(findObjectsInactive == FindObjectsInactive.Include);
        }

        private static T First<T>(bool includeInactive) where T : Object
        {
            List<Object> found = Engine.FindAll(typeof(T), includeInactive, true);
            return found.Count > 0 ? (T)found[0] : null;
        }

        private static T[] All<T>(bool includeInactive) where T : Object
        {
            List<Object> found = Engine.FindAll(typeof(T), includeInactive, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (T)found[i];
            }

            return result;
        }
    }
}
