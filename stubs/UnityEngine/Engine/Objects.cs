// Stand-in for Unity's engine API (not the real engine): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Which objects the Find functions include.</summary>
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>Base of all engine objects; destroyed objects compare equal to null.</summary>
    public class Object
    {
        static int nextId;
        internal readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        internal bool dontDestroyOnLoad;
        string objectName = "";

        public string name { get => GetName(); set => SetName(value ?? ""); }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;

        public int GetInstanceID() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys the object after t seconds (scaled time), at the end of that frame.</summary>
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) Runtime.QueueDestroy(obj, t); }
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
            else target.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        public static T FindAnyObjectByType<T>() where T : Object => FindFirst<T>(FindObjectsInactive.Exclude);
        public static T[] FindObjectsByType<T>() where T : Object => Runtime.FindAll<T>(FindObjectsInactive.Exclude).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => Runtime.FindAll<T>(inactive).ToArray();

        static T FindFirst<T>(FindObjectsInactive inactive) where T : Object
        {
            List<T> all = Runtime.FindAll<T>(inactive, true);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>Copy hook used by Instantiate for non-GameObject objects.</summary>
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            System.Reflection.FieldInfo id = typeof(Object).GetField(nameof(instanceId), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            id.SetValue(copy, System.Threading.Interlocked.Increment(ref nextId));
            copy.destroyed = false;
            copy.dontDestroyOnLoad = false;
            return copy;
        }

        /// <summary>Called when the object is finally destroyed.</summary>
        internal virtual void OnDestroyedByEngine() { }
    }

    /// <summary>An object in the scene: a name, a Transform, components, an active flag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        bool activeSelfFlag = true;
        int layerValue;
        string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name ?? "";
            Runtime.Register(this);
            transformRef = new Transform();
            transformRef.Attach(this);
            components.Add(transformRef);
            Runtime.Register(transformRef);
        }

        public Transform transform => transformRef;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transformRef.parentRef == null ? !isPrefab : transformRef.parentRef.gameObject.activeInHierarchy);

        /// <summary>Set on a root by EngineLoop.MakePrefab: the hierarchy is an asset, not part of the scene.</summary>
        internal bool isPrefab;

        /// <summary>activeSelf of this object and all its parents (prefab or not).</summary>
        internal bool ActiveChain => !destroyed && activeSelfFlag && (transformRef.parentRef == null || transformRef.parentRef.gameObject.ActiveChain);

        internal bool InScene { get { Transform t = transformRef; while (t.parentRef != null) t = t.parentRef; return !t.gameObject.isPrefab; } }
        /// <summary>
        /// Any int is stored here as the layer; Unity rejects a value outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer { get => layerValue; set => layerValue = value; }
        /// <summary>
        /// Any string is accepted here and null becomes "Untagged"; Unity rejects a tag that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value ?? "Untagged"; }
        public bool CompareTag(string t) => tagValue == t;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) Runtime.Refresh(this);
        }

        internal void SetActiveRaw(bool value) => activeSelfFlag = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (type == typeof(Transform)) return null;
            if (type == typeof(RectTransform))
            {
                if (transformRef is RectTransform existing) return existing;
                return ReplaceTransform(new RectTransform());
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1 })
                {
                    if (needed != null && GetComponent(needed) == null) AddComponent(Runtime.Concrete(needed));
                }
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because it disallows multiple components");
                return null;
            }
            Component c = AddComponentRaw(type);
            if (c is MonoBehaviour mb)
            {
                Serializer.ApplyDefaults(mb);
                Runtime.Added(mb);
            }
            return c;
        }

        /// <summary>Creates and attaches a component without running any message.</summary>
        internal Component AddComponentRaw(Type type)
        {
            if (type == typeof(RectTransform)) return transformRef is RectTransform r ? r : ReplaceTransform(new RectTransform());
            Component c = (Component)Activator.CreateInstance(Runtime.Concrete(type), true);
            c.Attach(this);
            components.Add(c);
            Runtime.Register(c);
            return c;
        }

        Transform ReplaceTransform(Transform t)
        {
            Transform old = transformRef;
            t.Attach(this);
            t.CopyFrom(old);
            components[0] = t;
            transformRef = t;
            old.destroyed = true;
            Runtime.Register(t);
            return t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> r = new List<T>();
            Collect(transformRef, includeInactive, r, true);
            return r.Count > 0 ? r[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> r = new List<T>();
            Collect(transformRef, includeInactive, r, false);
            return r.ToArray();
        }

        static bool Collect<T>(Transform t, bool includeInactive, List<T> r, bool firstOnly)
        {
            GameObject go = t.gameObject;
            if (go.destroyed || (!includeInactive && !go.ActiveChain)) return false;
            foreach (Component c in go.components)
            {
                if (!c.destroyed && c is T x) { r.Add(x); if (firstOnly) return true; }
            }
            foreach (Transform child in t.children.ToArray())
            {
                if (Collect(child, includeInactive, r, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformRef; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.ActiveChain) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject owner;

        internal virtual void Attach(GameObject go) => owner = go;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transformRef;

        internal override string GetName() => owner != null ? owner.name : base.GetName();
        internal override void SetName(string value) { if (owner != null) owner.name = value; else base.SetName(value); }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && !destroyed) Runtime.Reconcile(mb);
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledFlag && owner != null && owner.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.enabledState);
    }

    /// <summary>Base of scripts: receives messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy...) and runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledState, startDone, startQueued;
        internal Action updateCall, lateUpdateCall;
        internal int executionOrder;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (destroyed || owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    /// <summary>A data object that lives outside the scene.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Serializer.ApplyDefaults(so);
            Runtime.Send(so, "Awake");
            Runtime.Send(so, "OnEnable");
            return so;
        }

        internal override Object CloneObject()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Serializer.CopySerialized(this, copy, null);
            copy.name = name;
            return copy;
        }
    }
}
