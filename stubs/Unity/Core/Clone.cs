// Stand-in for Unity's Instantiate (not Unity): deep copy of a hierarchy and of its components' fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static partial class Engine
    {
        private static readonly object Keep = new object();
        private static readonly Dictionary<Type, List<KeyValuePair<FieldInfo, bool>>> fieldCache = new Dictionary<Type, List<KeyValuePair<FieldInfo, bool>>>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject source = original is Component sourceComponent ? sourceComponent.gameObject : original as GameObject;
            if (source == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so)
                {
                    Register(so);
                }

                return copy;
            }

            GameObject clone = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map, 0);
                }
            }

            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            Transform st = source.transform;
            if (parent != null)
            {
                t.parentTransform = parent;
                parent.children.Add(t);
            }

            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (worldPositionStays && parent != null)
            {
                t.localPositionValue = parent.InverseTransformPoint(st.position);
                t.localRotationValue = Quaternion.Inverse(parent.rotation) * st.rotation;
            }

            if (clone.activeInHierarchy)
            {
                Propagate(clone, true);
            }

            return original is GameObject ? (Object)clone : map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name);
            go.activeSelfFlag = source.activeSelfFlag;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            for (int i = 0; i < source.components.Count; i++)
            {
                Component c = source.components[i];
                if (!c.destroyed)
                {
                    map[c] = i == 0 && c.GetType() == typeof(Transform) ? go.transform : Attach(go, c.GetType());
                }
            }

            Transform t = go.transform;
            Transform st = source.transform;
            t.localPositionValue = st.localPositionValue;
            t.localRotationValue = st.localRotationValue;
            t.localScaleValue = st.localScaleValue;
            foreach (Transform child in st.children)
            {
                Transform ct = CloneTree(child.gameObject, map).transform;
                ct.parentTransform = t;
                t.children.Add(ct);
            }

            return go;
        }

        private static List<KeyValuePair<FieldInfo, bool>> FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out List<KeyValuePair<FieldInfo, bool>> list))
            {
                return list;
            }

            list = new List<KeyValuePair<FieldInfo, bool>>();
            Assembly stand = typeof(Object).Assembly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                bool stub = t.Assembly == stand;
                if (t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject))
                {
                    continue;
                }

                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Object) && f.FieldType != typeof(string) && f.FieldType != typeof(HideFlags))
                    {
                        continue;
                    }

                    if (stub || JsonUtility.IsSerialized(f))
                    {
                        list.Add(new KeyValuePair<FieldInfo, bool>(f, stub));
                    }
                }
            }

            fieldCache[type] = list;
            return list;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            foreach (KeyValuePair<FieldInfo, bool> pair in FieldsOf(source.GetType()))
            {
                object value = CopyValue(pair.Key.GetValue(source), pair.Value, map, depth);
                if (value != Keep)
                {
                    pair.Key.SetValue(target, value);
                }
            }
        }

        private static object CopyValue(object value, bool stub, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy. Unity's serializer instead gives a null
            // serialized field of a [Serializable] class, array or List a new empty instance.
            if (value == null || value is string)
            {
                return value;
            }

            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }

            Type type = value.GetType();
            if (type.IsValueType)
            {
                return value;
            }

            // Delegates and anything in the UnityEngine.Events namespace are not copied, so the
            // clone keeps whatever its constructor set. Unity's Instantiate, by contrast, copies a
            // UnityEvent's persistent listeners.
            if (depth > 10 || value is Delegate || (type.Namespace ?? string.Empty).StartsWith("UnityEngine.Events", StringComparison.Ordinal))
            {
                return Keep;
            }

            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    object item = CopyValue(copy.GetValue(i), stub, map, depth + 1);
                    copy.SetValue(item == Keep ? null : item, i);
                }

                return copy;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object c = CopyValue(item, stub, map, depth + 1);
                    copy.Add(c == Keep ? null : c);
                }

                return copy;
            }

            bool deep = type.Assembly == typeof(Object).Assembly ? !(value is IEnumerable) : (!stub && type.IsDefined(typeof(SerializableAttribute), false));
            if (!deep)
            {
                return stub && !(value is IEnumerable) ? value : Keep;
            }

            bool stubType = type.Assembly == typeof(Object).Assembly;
            object clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (stubType || JsonUtility.IsSerialized(f))
                {
                    object item = CopyValue(f.GetValue(value), stubType, map, depth + 1);
                    if (item != Keep)
                    {
                        f.SetValue(clone, item);
                    }
                }
            }

            return clone;
        }
    }
}
