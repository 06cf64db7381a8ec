// Stand-in for Unity's engine API (not the real engine): the serializer's field rules, Instantiate's deep clone, and JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine.StandIn
{
    /// <summary>Which fields Unity would serialize, their defaults, and deep copies of them.</summary>
    internal static class Serializer
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static bool IsEngine(Type t) => t.Assembly == engine;

        static bool IsPlainSerializable(Type t) =>
            !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && t.IsSerializable && !t.IsAbstract && !t.IsGenericTypeDefinition && !t.IsArray && !t.IsPointer
            && (IsEngine(t) || (t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System")));

        static Type ElementOf(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        internal static bool IsSerializableType(Type t, bool allowCollection = true)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            Type e = ElementOf(t);
            if (e != null) return allowCollection && IsSerializableType(e, false);
            return IsPlainSerializable(t) || (t.IsValueType && IsEngine(t));
        }

        /// <summary>The fields Unity would serialize, base class first.</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object) && t != typeof(Component)
                    && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(Declared))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        bool engineStruct = t.IsValueType && IsEngine(t);
                        if (!f.IsPublic && !engineStruct && !f.IsDefined(typeof(SerializeField)) && !f.IsDefined(typeof(SerializeReference))) continue;
                        // Unlike Unity, a [SerializeReference] field is still dropped here when
                        // its declared type is an interface or an abstract class, since
                        // IsSerializableType rejects both; Unity accepts such fields and
                        // serializes the concrete instance each one holds.
                        if (!IsSerializableType(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                return fieldCache[type] = list.ToArray();
            }
        }

        internal static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        /// <summary>Serializer defaults: null strings become "", null arrays/lists empty, null serializable classes new.</summary>
        internal static void ApplyDefaults(object obj, int depth = 0)
        {
            if (obj == null || depth > 7) return;
            Type type = obj.GetType();
            if (obj is Object && IsEngine(type)) return;
            foreach (FieldInfo f in Fields(type))
            {
                Type ft = f.FieldType;
                object v = f.GetValue(obj);
                if (v == null)
                {
                    if (ft == typeof(string)) v = "";
                    else if (ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ElementOf(ft) != null) v = New(ft);
                    else if (IsPlainSerializable(ft) && !ft.IsValueType && depth < 7) v = New(ft);
                    else continue;
                    f.SetValue(obj, v);
                }
                if (IsPlainSerializable(ft) && !IsEngine(ft))
                {
                    ApplyDefaults(v, depth + 1);
                    if (ft.IsValueType) f.SetValue(obj, v);
                }
            }
        }

        /// <summary>Deep copy of a serialized value; Object references found in the map are replaced.</summary>
        internal static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out Object r) ? r : o;
                case string _: return value;
                case AnimationCurve c: return new AnimationCurve((Keyframe[])c.keys.Clone());
                case Gradient g: { var n = new Gradient(); n.SetKeys((GradientColorKey[])g.colorKeys.Clone(), (GradientAlphaKey[])g.alphaKeys.Clone()); return n; }
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return value;
            if (value is Array a)
            {
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (value is IList list && ElementOf(t) != null)
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object e in list) n.Add(Copy(e, map, depth + 1));
                return n;
            }
            if (t.IsValueType && IsEngine(t)) return value;
            if (IsPlainSerializable(t))
            {
                // Each reference is copied on its own, so two [SerializeReference] fields that
                // point at the same instance end up holding separate copies. Unity instead keeps
                // such references shared within the copied object.
                object n = New(t);
                CopySerialized(value, n, map, depth + 1);
                return n;
            }
            return value;
        }

        internal static void CopySerialized(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map, depth));
        }

        /// <summary>Copies a component's state: every field of engine types, the serialized fields of scripts.</summary>
        internal static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabledFlag = sb.enabledFlag;
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
            {
                if (!IsEngine(t)) continue;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsLiteral) continue;
                    f.SetValue(dst, CopyEngineValue(f.GetValue(src), map));
                }
            }
            if (!IsEngine(src.GetType())) CopySerialized(src, dst, map);
        }

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object CopyEngineValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object r) ? r : o;
                case Array a when !a.GetType().GetElementType().IsValueType:
                    {
                        Array n = (Array)a.Clone();
                        for (int i = 0; i < n.Length; i++) if (n.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) n.SetValue(m, i);
                        return n;
                    }
                case Array a: return a.Clone();
                case Delegate _: return v;
            }
            Type t = v.GetType();
            if (!t.IsValueType && t.Assembly == engine) return memberwise.Invoke(v, null);
            return v;
        }
    }

    /// <summary>Instantiate: deep clone of objects and GameObject hierarchies.</summary>
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject dst = CloneGo(srcGo, null, map, pairs);
            foreach (var (s, d) in pairs) Serializer.CopyComponent(s, d, map);
            dst.name = srcGo.name + "(Clone)";
            Transform st = srcGo.transform, dt = dst.transform;
            if (position.HasValue)
            {
                if (parent != null) Attach(dt, parent);
                dt.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            }
            else if (parent != null)
            {
                Attach(dt, parent);
                if (worldStays) dt.SetPositionAndRotation(st.position, st.rotation);
            }
            else
            {
                dt.SetPositionAndRotation(st.position, st.rotation);
            }
            Runtime.Refresh(dst);
            return map[original];
        }

        static void Attach(Transform child, Transform parent)
        {
            child.parentRef = parent;
            parent.children.Add(child);
        }

        static GameObject CloneGo(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name);
            g.SetActiveRaw(src.activeSelf);
            g.layer = src.layer;
            g.tag = src.tag;
            map[src] = g;
            if (src.transform is RectTransform) g.AddComponentRaw(typeof(RectTransform));
            Transform st = src.transform, dt = g.transform;
            map[st] = dt;
            pairs.Add((st, dt));
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            if (parent != null) Attach(dt, parent);
            foreach (Component c in src.components.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                Component d = g.AddComponentRaw(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in st.children.ToArray())
            {
                if (!child.destroyed) CloneGo(child.gameObject, dt, map, pairs);
            }
            return g;
        }
    }
}

namespace UnityEngine
{
    /// <summary>JSON of the public and [SerializeField] fields of [Serializable] types (Unity's rules).</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                WriteObject(w, obj, 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Serializer.New(type);
            Read(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            Read(json, objectToOverwrite);
        }

        static void Read(string json, object obj)
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON parse error: the root must be an object.");
            Fill(doc.RootElement, obj, 0);
        }

        static void Fill(JsonElement e, object obj, int depth)
        {
            foreach (FieldInfo f in Serializer.Fields(obj.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                object current = f.GetValue(obj);
                f.SetValue(obj, Convert(v, f.FieldType, current, depth));
            }
        }

        static object Convert(JsonElement v, Type t, object current, int depth)
        {
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? "" : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
                if (t.IsEnum) return Enum.ToObject(t, v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString()) : v.GetInt64());
                if (t == typeof(char)) return v.ValueKind == JsonValueKind.String ? (v.GetString() + "\0")[0] : (char)v.GetInt32();
                if (t.IsPrimitive)
                {
                    double d = v.ValueKind == JsonValueKind.String ? double.Parse(v.GetString(), CultureInfo.InvariantCulture) : v.GetDouble();
                    if (t == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) return l;
                    if (t == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul)) return ul;
                    return System.Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
                }
                if (typeof(Object).IsAssignableFrom(t)) return current;
                Type elem = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
                if (elem != null)
                {
                    var items = new List<object>();
                    if (v.ValueKind == JsonValueKind.Array) foreach (JsonElement i in v.EnumerateArray()) items.Add(Convert(i, elem, null, depth + 1));
                    if (t.IsArray)
                    {
                        Array a = Array.CreateInstance(elem, items.Count);
                        for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                        return a;
                    }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object i in items) list.Add(i);
                    return list;
                }
                if (v.ValueKind != JsonValueKind.Object || depth > 10) return current ?? Serializer.New(t);
                object obj = current ?? Serializer.New(t);
                Fill(v, obj, depth + 1);
                return obj;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException)
            {
                return current ?? (t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null);
            }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Serializer.Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(System.Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t == typeof(float)) { float f = (float)v; if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { double d = (double)v; if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(System.Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            Type elem = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (elem != null)
            {
                w.WriteStartArray();
                if (v is IEnumerable items) foreach (object i in items) WriteValue(w, i, elem, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (depth > 10) { w.WriteNullValue(); return; }
            WriteObject(w, v ?? Serializer.New(t), depth + 1);
        }
    }
}
