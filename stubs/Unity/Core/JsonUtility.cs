// Stand-in for Unity's JsonUtility (not Unity): Unity's serialization rules over public and [SerializeField] fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly object Skip = new object();
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            StringBuilder b = new StringBuilder();
            WriteObject(b, obj, prettyPrint, 0);
            return b.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }

            object target = Create(type);
            Fill(target, ParseObject(json), 0);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                Fill(objectToOverwrite, ParseObject(json), 0);
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            return !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));
        }

        private static bool IsStand(Type t) => t.Assembly == typeof(Object).Assembly;

        private static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                return fields;
            }

            List<FieldInfo> list = new List<FieldInfo>();
            if (IsStand(type) && type.IsValueType)
            {
                list.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public));
            }
            else
            {
                Stack<Type> chain = new Stack<Type>();
                for (Type t = type; t != null && t != typeof(object) && !IsStand(t); t = t.BaseType)
                {
                    chain.Push(t);
                }

                while (chain.Count > 0)
                {
                    foreach (FieldInfo f in chain.Pop().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (IsSerialized(f) && Supported(f.FieldType, true))
                        {
                            list.Add(f);
                        }
                    }
                }
            }

            fields = list.ToArray();
            fieldCache[type] = fields;
            return fields;
        }

        private static Type ElementType(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                return t.GetElementType();
            }

            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        private static bool Supported(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return t != typeof(IntPtr) && t != typeof(UIntPtr);
            }

            Type element = ElementType(t);
            if (element != null)
            {
                return allowCollection && Supported(element, false);
            }

            if (IsStand(t))
            {
                return t.IsValueType || t == typeof(AnimationCurve);
            }

            return !t.IsAbstract && !t.IsInterface && t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object Create(Type type)
        {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }

            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static void NewLine(StringBuilder b, bool pretty, int depth)
        {
            if (pretty)
            {
                b.Append('\n').Append(' ', depth * 4);
            }
        }

        private static void WriteObject(StringBuilder b, object obj, bool pretty, int depth)
        {
            FieldInfo[] fields = obj is Rect || obj is AnimationCurve || obj is Keyframe ? null : Fields(obj.GetType());
            if (obj is Rect rect)
            {
                WriteMembers(b, pretty, depth, new[] { "serializedVersion", "x", "y", "width", "height" }, new object[] { "2", rect.x, rect.y, rect.width, rect.height }, null);
                return;
            }

            if (obj is AnimationCurve curve)
            {
                WriteMembers(b, pretty, depth, new[] { "serializedVersion", "m_Curve", "m_PreInfinity", "m_PostInfinity", "m_RotationOrder" }, new object[] { "2", curve.keys, Infinity(curve.preWrapMode), Infinity(curve.postWrapMode), 4 }, null);
                return;
            }

            if (obj is Keyframe key)
            {
                WriteMembers(b, pretty, depth, new[] { "serializedVersion", "time", "value", "inSlope", "outSlope", "tangentMode", "weightedMode", "inWeight", "outWeight" }, new object[] { "3", key.time, key.value, key.inTangent, key.outTangent, 0, (int)key.weightedMode, key.inWeight, key.outWeight }, null);
                return;
            }

            string[] names = new string[fields.Length];
            object[] values = new object[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                names[i] = fields[i].Name;
                values[i] = fields[i].GetValue(obj);
            }

            WriteMembers(b, pretty, depth, names, values, fields);
        }

        private static void WriteMembers(StringBuilder b, bool pretty, int depth, string[] names, object[] values, FieldInfo[] fields)
        {
            if (names.Length == 0)
            {
                b.Append("{}");
                return;
            }

            b.Append('{');
            int written = 0;
            for (int i = 0; i < names.Length; i++)
            {
                Type type = fields != null ? fields[i].FieldType : values[i].GetType();
                if (depth >= MaxDepth && !Leaf(type))
                {
                    continue;
                }

                if (written++ > 0)
                {
                    b.Append(',');
                }

                NewLine(b, pretty, depth + 1);
                WriteString(b, names[i]);
                b.Append(pretty ? ": " : ":");
                WriteValue(b, values[i], type, pretty, depth + 1);
            }

            NewLine(b, pretty, depth);
            b.Append('}');
        }

        private static bool Leaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        private static void WriteValue(StringBuilder b, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string))
            {
                WriteString(b, (string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                b.Append((bool)value ? "true" : "false");
            }
            else if (type == typeof(float))
            {
                b.Append(Number(((float)value).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type == typeof(double))
            {
                b.Append(Number(((double)value).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type.IsEnum || type.IsPrimitive)
            {
                b.Append(Convert.ToString(type.IsEnum ? Convert.ChangeType(value, Enum.GetUnderlyingType(type)) : type == typeof(char) ? (int)(char)value : value, CultureInfo.InvariantCulture));
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                Object o = value as Object;
                WriteMembers(b, pretty, depth, new[] { "instanceID" }, new object[] { o ? o.GetInstanceID() : 0 }, null);
            }
            else if (ElementType(type) != null)
            {
                Type element = ElementType(type);
                IList list = value as IList;
                if (list == null || list.Count == 0)
                {
                    b.Append("[]");
                    return;
                }

                b.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0)
                    {
                        b.Append(',');
                    }

                    NewLine(b, pretty, depth + 1);
                    WriteValue(b, list[i], element, pretty, depth + 1);
                }

                NewLine(b, pretty, depth);
                b.Append(']');
            }
            else
            {
                WriteObject(b, value ?? Create(type), pretty, depth);
            }
        }

        private static string Number(string text)
        {
            return text.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? text + ".0" : text;
        }

        private static void WriteString(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            b.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            b.Append(c);
                        }

                        break;
                }
            }

            b.Append('"');
        }

        private static void Fill(object target, Dictionary<string, object> node, int depth)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!node.TryGetValue(f.Name, out object raw))
                {
                    bool found = false;
                    foreach (FormerlySerializedAsAttribute old in f.GetCustomAttributes<FormerlySerializedAsAttribute>(false))
                    {
                        found = node.TryGetValue(old.oldName, out raw);
                        if (found)
                        {
                            break;
                        }
                    }

                    if (!found)
                    {
                        continue;
                    }
                }

                object value = Read(raw, f.FieldType, f.GetValue(target), depth + 1);
                if (value != Skip)
                {
                    f.SetValue(target, value);
                }
            }
        }

        private static object Read(object raw, Type type, object existing, int depth)
        {
            if (type == typeof(string))
            {
                return raw is string s ? s : raw == null ? string.Empty : Skip;
            }

            if (type == typeof(bool))
            {
                return raw is bool ? raw : Skip;
            }

            if (type.IsPrimitive || type.IsEnum)
            {
                if (!(raw is JsonNumber number))
                {
                    return Skip;
                }

                Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                object parsed;
                try
                {
                    if (target == typeof(float) || target == typeof(double))
                    {
                        parsed = Convert.ChangeType(double.Parse(number.Text, CultureInfo.InvariantCulture), target, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        decimal d = decimal.Truncate(decimal.Parse(number.Text, NumberStyles.Float, CultureInfo.InvariantCulture));
                        parsed = target == typeof(char) ? (object)(char)(ushort)d : Convert.ChangeType(d, target, CultureInfo.InvariantCulture);
                    }
                }
                catch (OverflowException)
                {
                    return Skip;
                }

                return type.IsEnum ? Enum.ToObject(type, parsed) : parsed;
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                return Skip;
            }

            Type element = ElementType(type);
            if (element != null)
            {
                List<object> items = raw as List<object> ?? new List<object>();
                if (raw != null && !(raw is List<object>))
                {
                    return Skip;
                }

                IList result = type.IsArray ? (IList)Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++)
                {
                    object item = Read(items[i], element, null, depth + 1);
                    if (item == Skip)
                    {
                        item = element.IsValueType ? Activator.CreateInstance(element) : null;
                    }

                    if (type.IsArray)
                    {
                        result[i] = item;
                    }
                    else
                    {
                        result.Add(item);
                    }
                }

                return result;
            }

            Dictionary<string, object> members = raw as Dictionary<string, object>;
            if (raw != null && members == null)
            {
                return Skip;
            }

            if (type == typeof(Rect))
            {
                return members == null ? Skip : new Rect(Float(members, "x"), Float(members, "y"), Float(members, "width"), Float(members, "height"));
            }

            if (type == typeof(AnimationCurve))
            {
                return members == null ? Skip : ReadCurve(members);
            }

            object obj = existing ?? Create(type);
            if (members != null && depth <= MaxDepth)
            {
                Fill(obj, members, depth);
            }

            return obj;
        }

        // Unity stores a curve's wrap modes as 0 ping-pong, 1 loop, 2 clamp.
        private static int Infinity(WrapMode mode) => mode == WrapMode.PingPong ? 0 : mode == WrapMode.Loop ? 1 : 2;

        private static AnimationCurve ReadCurve(Dictionary<string, object> members)
        {
            WrapMode[] modes = { WrapMode.PingPong, WrapMode.Loop, WrapMode.ClampForever };
            List<Keyframe> keys = new List<Keyframe>();
            if (members.TryGetValue("m_Curve", out object raw) && raw is List<object> items)
            {
                foreach (Dictionary<string, object> k in items.OfType<Dictionary<string, object>>())
                {
                    keys.Add(new Keyframe(Float(k, "time"), Float(k, "value"), Float(k, "inSlope"), Float(k, "outSlope"))
                    {
                        weightedMode = (WeightedMode)(int)Float(k, "weightedMode"),
                        inWeight = Float(k, "inWeight"),
                        outWeight = Float(k, "outWeight")
                    });
                }
            }

            AnimationCurve curve = new AnimationCurve(keys.ToArray());
            curve.preWrapMode = modes[Mathf.Clamp((int)Float(members, "m_PreInfinity"), 0, 2)];
            curve.postWrapMode = modes[Mathf.Clamp((int)Float(members, "m_PostInfinity"), 0, 2)];
            return curve;
        }

        private static float Float(Dictionary<string, object> members, string key)
        {
            return members.TryGetValue(key, out object v) && v is JsonNumber n ? float.Parse(n.Text, CultureInfo.InvariantCulture) : 0f;
        }

        private sealed class JsonNumber
        {
            public string Text;
        }

        private static Dictionary<string, object> ParseObject(string json)
        {
            int pos = 0;
            object root;
            try
            {
                root = ParseValue(json, ref pos);
                SkipSpace(json, ref pos);
                if (pos != json.Length)
                {
                    throw new FormatException("unexpected text after the root value");
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }

            if (!(root is Dictionary<string, object> dict))
            {
                throw new ArgumentException("JSON must represent an object type.");
            }

            return dict;
        }

        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }
        }

        private static object ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            char c = s[pos];
            if (c == '{')
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                pos++;
                SkipSpace(s, ref pos);
                if (s[pos] == '}')
                {
                    pos++;
                    return dict;
                }

                while (true)
                {
                    SkipSpace(s, ref pos);
                    string key = ParseString(s, ref pos);
                    SkipSpace(s, ref pos);
                    Expect(s, ref pos, ':');
                    dict[key] = ParseValue(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }

                    Expect(s, ref pos, '}');
                    return dict;
                }
            }

            if (c == '[')
            {
                List<object> list = new List<object>();
                pos++;
                SkipSpace(s, ref pos);
                if (s[pos] == ']')
                {
                    pos++;
                    return list;
                }

                while (true)
                {
                    list.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }

                    Expect(s, ref pos, ']');
                    return list;
                }
            }

            if (c == '"')
            {
                return ParseString(s, ref pos);
            }

            foreach (string word in new[] { "true", "false", "null" })
            {
                if (string.CompareOrdinal(s, pos, word, 0, word.Length) == 0)
                {
                    pos += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            }

            int start = pos;
            while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0)
            {
                pos++;
            }

            if (pos == start)
            {
                throw new FormatException("unexpected character '" + c + "'");
            }

            string text = s.Substring(start, pos - start);
            double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return new JsonNumber { Text = text };
        }

        private static void Expect(string s, ref int pos, char c)
        {
            if (s[pos] != c)
            {
                throw new FormatException("expected '" + c + "'");
            }

            pos++;
        }

        private static string ParseString(string s, ref int pos)
        {
            Expect(s, ref pos, '"');
            StringBuilder b = new StringBuilder();
            while (s[pos] != '"')
            {
                char c = s[pos++];
                if (c != '\\')
                {
                    b.Append(c);
                    continue;
                }

                char e = s[pos++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        b.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        pos += 4;
                        break;
                    default: b.Append(e); break;
                }
            }

            pos++;
            return b.ToString();
        }
    }
}
