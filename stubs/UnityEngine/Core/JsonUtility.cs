// Stand-in for the engine's API: JsonUtility over the serialized fields (public and [SerializeField] fields,
// arrays, lists, nested [Serializable] classes and structs, the engine's value types). Malformed JSON throws
// ArgumentException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            JsonNode node = WriteFields(obj);
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            JsonObject node = Parse(json);
            object target = Activator.CreateInstance(type, true);
            Read(node, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            Read(Parse(json), objectToOverwrite);
        }

        static JsonObject Parse(string json)
        {
            try
            {
                return JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        static FieldInfo[] Fields(Type type)
        {
            if (cache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsNotSerialized || f.IsLiteral || f.IsInitOnly && t.Assembly != EngineAssembly) continue;
                    bool engine = t.Assembly == EngineAssembly && t.IsValueType;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!engine && !Supported(f.FieldType)) continue;
                    list.Add(f);
                }
            fields = list.ToArray();
            cache[type] = fields;
            return fields;
        }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Supported(t.GetGenericArguments()[0]);
            if (t.Assembly == EngineAssembly) return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static JsonNode Write(object value, Type declared)
        {
            switch (value)
            {
                case null:
                    if (declared == typeof(string)) return JsonValue.Create(string.Empty);
                    if (declared.IsArray || typeof(IList).IsAssignableFrom(declared)) return new JsonArray();
                    if (typeof(Object).IsAssignableFrom(declared)) return new JsonObject { ["instanceID"] = 0 };
                    return declared.IsClass && declared != typeof(object) && Supported(declared) ? Write(Activator.CreateInstance(declared, true), declared) : null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case float f: return JsonValue.Create(f);
                case double d: return JsonValue.Create(d);
                case Enum e: return JsonValue.Create(System.Convert.ToInt64(e, CultureInfo.InvariantCulture));
                case Object o: return new JsonObject { ["instanceID"] = o ? o.GetInstanceID() : 0 };
            }
            Type t = value.GetType();
            if (t.IsPrimitive) return JsonValue.Create(System.Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            if (value is IList list)
            {
                Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var array = new JsonArray();
                foreach (object item in list) array.Add(Write(item, element));
                return array;
            }
            // Fields are taken from the value's runtime type, so a field declared as a base class
            // that holds a derived instance also writes the derived class's fields, while Unity
            // writes only the fields of the declared type.
            return WriteFields(value);
        }

        static JsonObject WriteFields(object value)
        {
            var node = new JsonObject();
            foreach (FieldInfo f in Fields(value.GetType())) node[f.Name] = Write(f.GetValue(value), f.FieldType);
            return node;
        }

        static void Read(JsonObject node, object target)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!node.TryGetPropertyValue(f.Name, out JsonNode value)) continue;
                try { f.SetValue(target, Convert(value, f.FieldType, f.GetValue(target))); }
                catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is InvalidCastException || e is OverflowException) { }
            }
        }

        static object Convert(JsonNode node, Type type, object existing)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return node is JsonValue ? node.ToString() : node.ToJsonString();
            if (type == typeof(bool)) return node.GetValue<JsonElement>().ValueKind == JsonValueKind.True || (node.GetValue<JsonElement>().ValueKind == JsonValueKind.Number && node.GetValue<JsonElement>().GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, node.GetValue<JsonElement>().GetInt64());
            if (type.IsPrimitive) return System.Convert.ChangeType(node.GetValue<JsonElement>().GetDouble(), type, CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(type)) return existing;
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (JsonNode item in node.AsArray()) items.Add(Convert(item, element, null));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            Read(node.AsObject(), target);
            return target;
        }
    }
}
