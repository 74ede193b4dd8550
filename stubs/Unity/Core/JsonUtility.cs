// Stand-in for Unity's JsonUtility (not Unity): Unity's serialization rules over public and [SerializeField] fields.
using System;
using System.Reflection;

namespace UnityEngine
{
    public static class JsonUtility
    {
        internal static bool IsSerialized(FieldInfo f)
        {
            return !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));
        }
    }
}
