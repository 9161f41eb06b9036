// Stand-in for the engine's serialization as Instantiate uses it: the hierarchy and its components are cloned
// with their serialized fields (public or [SerializeField], [Serializable] classes, arrays and lists), and
// references to objects inside the cloned hierarchy point into the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = CreateShells(source, null, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Transform st) CopyTransform(st, (Transform)pair.Value, map);
                else if (pair.Key is Component sc) CopyFields(sc, pair.Value, map);
            }
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Engine.Created(c);
            return clone;
        }

        static GameObject CreateShells(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.tag = source.tag;
            go.layer = source.layer;
            go.isStatic = source.isStatic;
            go.hideFlags = source.hideFlags;
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            map[source.transform] = go.transform;
            if (parent != null)
            {
                Engine.RemoveRoot(go);
                go.transform.parentValue = parent;
                parent.children.Add(go.transform);
                go.sceneData = null;
            }
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = go;
                go.components.Add(copy);
                Engine.RegisterObject(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
                CreateShells(child.gameObject, go.transform, map);
            return go;
        }

        static void CopyTransform(Transform source, Transform target, Dictionary<Object, Object> map)
        {
            target.localPositionValue = source.localPositionValue;
            target.localRotationValue = source.localRotationValue;
            target.localScaleValue = source.localScaleValue;
            if (source is RectTransform) CopyFields(source, target, map);
            target.Changed();
        }

        internal static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object> { { original, copy } });
            if (copy is ScriptableObject) Engine.RegisterObject(copy);
            return copy;
        }

        static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] result)) return result;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == EngineAssembly;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !engineType || f.IsLiteral) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    if (!engineType && !Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            result = list.ToArray();
            fieldCache[type] = result;
            return result;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            // Interface and object field types are refused even when marked SerializeReference, so
            // such fields are left out of the clone, whereas Unity copies them; a
            // SerializeReference field of class type is cloned once for each occurrence, without
            // Unity's keeping of shared references.
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t == typeof(object)) return false;
            if (t.Assembly == EngineAssembly) return true;
            if (t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null value stays null here, while Unity's serializer fills a null field of a
                // plain [Serializable] class with a new default instance.
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Delegate _: return value;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum) return value;
            if (t.IsArray)
            {
                var array = (Array)value;
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (t.IsValueType && t.Assembly == EngineAssembly && t.Namespace == "UnityEngine") return value;
            if (!Serializable(t)) return t.IsValueType ? value : null;
            // The copy takes the value's runtime type, so a derived instance in a base-typed field
            // stays derived; outside SerializeReference, Unity stores such a field by its declared
            // type and drops the derived part.
            object result;
            try { result = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { result = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            foreach (FieldInfo f in SerializedFields(t))
                f.SetValue(result, CopyValue(f.GetValue(value), map));
            return result;
        }
    }
}
