// Stand-in for UnityEngine.JsonUtility: Unity's serialization rules (public and [SerializeField]
// fields of [Serializable] types, arrays and List<T>, enums as ints, no properties or dictionaries),
// compact or four-space pretty output; reading goes through Newtonsoft.Json's token reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, ToJson leaves out fields that reference a UnityEngine.Object type; Unity
    /// writes such references as an object holding an instanceID.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            // For a type deriving from MonoBehaviour or ScriptableObject, Unity's FromJson throws
            // an ArgumentException and points callers to FromJsonOverwrite, but this stub still
            // creates an instance and fills its fields.
            return (T)ReadObject(Parse(json), typeof(T));
        }

        static JToken Parse(string json)
        {
            try
            {
                using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                return JToken.ReadFrom(reader);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        // Fields Unity would serialize: base classes first, declaration order.
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && !IsEngineType(t); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (Supported(f.FieldType)) yield return f;
                }
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(JsonUtility).Assembly && typeof(Object).IsAssignableFrom(t);

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool Supported(Type t)
        {
            Type e = ElementType(t);
            if (e != null) return (!t.IsArray || t.GetArrayRank() == 1) && ElementType(e) == null && Supported(e);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            // Fields typed as a UnityEngine.Object subclass are skipped here, whereas Unity's
            // JsonUtility writes them as {"instanceID": n}.
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        // ---- writing ----

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int depth)
        {
            if (obj == null) obj = Create(type);
            var fields = depth > MaxDepth ? new List<FieldInfo>() : Fields(type).ToList();
            if (fields.Count == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0) sb.Append(',');
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].GetValue(obj), fields[i].FieldType, pretty, depth + 1);
            }
            NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty) sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int depth)
        {
            Type e = ElementType(type);
            if (e != null)
            {
                var items = v == null ? new List<object>() : ((IEnumerable)v).Cast<object>().ToList();
                if (items.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    NewLine(sb, pretty, depth + 1);
                    WriteValue(sb, items[i], e, pretty, depth + 1);
                }
                NewLine(sb, pretty, depth);
                sb.Append(']');
            }
            else if (type == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (type == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (type == typeof(float)) sb.Append(Number(((float)v).ToString("R", CultureInfo.InvariantCulture)));
            else if (type == typeof(double)) sb.Append(Number(((double)v).ToString("R", CultureInfo.InvariantCulture)));
            else if (type == typeof(char)) sb.Append((int)(char)v);
            else if (type.IsEnum) sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else WriteObject(sb, v, type, pretty, depth);
        }

        static string Number(string s) => s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s;

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        static object ReadObject(JToken token, Type type)
        {
            object obj = Create(type);
            if (token is JObject jo)
            {
                foreach (FieldInfo f in Fields(type))
                {
                    if (!jo.TryGetValue(f.Name, out JToken v)) continue;
                    if (TryRead(v, f.FieldType, out object value)) f.SetValue(obj, value);
                }
            }
            return obj;
        }

        static bool TryRead(JToken v, Type type, out object value)
        {
            value = null;
            Type e = ElementType(type);
            try
            {
                if (e != null)
                {
                    if (v is not JArray arr) return false;
                    IList list = type.IsArray ? Array.CreateInstance(e, arr.Count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < arr.Count; i++)
                    {
                        TryRead(arr[i], e, out object item);
                        item ??= e.IsValueType ? Activator.CreateInstance(e) : null;
                        if (type.IsArray) list[i] = item; else list.Add(item);
                    }
                    value = list;
                    return true;
                }
                if (v.Type == JTokenType.Null) return !type.IsValueType;
                if (type == typeof(string)) { value = v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None); return true; }
                string text = v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
                if (type == typeof(bool))
                {
                    value = v.Type == JTokenType.Boolean ? (bool)v
                        : v.Type == JTokenType.Integer ? (long)v != 0
                        : bool.Parse(text.Trim());
                    return true;
                }
                if (type.IsEnum)
                {
                    value = v.Type == JTokenType.String ? Enum.Parse(type, text) : Enum.ToObject(type, (long)(double)v);
                    return true;
                }
                if (type == typeof(float) || type == typeof(double))
                {
                    value = Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type == typeof(char)) { value = (char)(long)double.Parse(text, CultureInfo.InvariantCulture); return true; }
                if (type.IsPrimitive)
                {
                    decimal d = decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    value = Convert.ChangeType(decimal.Truncate(d), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (v is JObject) { value = ReadObject(v, type); return true; }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
            }
            return false;
        }
    }
}
