// Stand-in for Unity's engine API (not the real engine): the object runtime (messages, activation, destruction, Find) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of things a coroutine can yield.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine (StartCoroutine's handle).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int minFrame;
        internal object waitOn;
        internal double resumeAt;

        internal Coroutine() { }
    }

    /// <summary>Waits the given seconds of scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Resumes after LateUpdate of the current frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A yield instruction that waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits the given seconds of real time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                Reset();
                return false;
            }
        }

        public override void Reset() => until = -1;
    }

    /// <summary>An operation that finishes later; completed is raised on the main thread.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Only isDone and completed are kept in this stub; Unity's AsyncOperation also exposes
        /// progress, priority and allowSceneActivation.
        /// </summary>
        Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }

        /// <summary>Raised when done (at once if already done).</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        /// <summary>Marks the operation done and raises completed (call on the main thread).</summary>
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            Action<AsyncOperation> h = completedHandlers;
            completedHandlers = null;
            try { h?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Coroutine scheduling.</summary>
    internal static class Coroutines
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        /// <summary>Runs the coroutine until it waits or ends.</summary>
        static void Step(Coroutine c)
        {
            c.waitOn = null;
            while (!c.done)
            {
                if (c.owner.destroyed || c.stack.Count == 0) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.minFrame = Time.frameCount + 1;
                switch (y)
                {
                    case WaitForSeconds w:
                        c.waitOn = w;
                        c.resumeAt = Time.timeAsDouble + w.seconds;
                        break;
                    case WaitForEndOfFrame e:
                        c.waitOn = e;
                        c.minFrame = Time.frameCount;
                        break;
                    case Coroutine or AsyncOperation:
                        c.waitOn = y;
                        break;
                }
                return;
            }
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            if (c.waitOn is WaitForEndOfFrame != endOfFrame) return false;
            if (Time.frameCount < c.minFrame) return false;
            return c.waitOn switch
            {
                WaitForSeconds _ => Time.timeAsDouble >= c.resumeAt - 1e-9,
                Coroutine other => other.done,
                AsyncOperation op => op.isDone,
                _ => true
            };
        }

        /// <summary>Resumes every coroutine whose wait is over (after Update, or at the end of the frame).</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed) { c.done = true; continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
            running.RemoveAll(c => c.done);
        }
    }

    /// <summary>Object registry, messages, activation and destruction.</summary>
    internal static class Runtime
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool sceneLoading, shuttingDown;

        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static void Register(Component c)
        {
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Type t = mb.GetType();
                mb.executionOrder = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                mb.updateCall = Bind(mb, "Update");
                mb.lateUpdateCall = Bind(mb, "LateUpdate");
                int i = behaviours.Count;
                while (i > 0 && behaviours[i - 1].executionOrder > mb.executionOrder) i--;
                behaviours.Insert(i, mb);
            }
        }

        /// <summary>Concrete type to add for an abstract requirement.</summary>
        internal static Type Concrete(Type t)
        {
            if (t == typeof(Collider)) return typeof(BoxCollider);
            if (t == typeof(Renderer)) return typeof(MeshRenderer);
            if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)) throw new ArgumentException("Cannot add an abstract component " + t.Name);
            return t;
        }

        internal static MethodInfo Method(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                methods[(type, name)] = m;
                return m;
            }
        }

        static Action Bind(Object target, string name)
        {
            MethodInfo m = Method(target.GetType(), name);
            if (m == null || m.ReturnType != typeof(void)) return null;
            return (Action)Delegate.CreateDelegate(typeof(Action), target, m);
        }

        /// <summary>Calls a message method by name (any access); an IEnumerator Start runs as a coroutine.</summary>
        internal static void Send(Object target, string name)
        {
            MethodInfo m = Method(target.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator routine && target is MonoBehaviour mb && !mb.destroyed && mb.gameObject.activeInHierarchy) Coroutines.Start(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>A new component was added: Awake/OnEnable now, unless a scene is loading.</summary>
        internal static void Added(MonoBehaviour mb)
        {
            if (!sceneLoading) Reconcile(mb);
        }

        /// <summary>Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object's state.</summary>
        internal static void Reconcile(MonoBehaviour mb)
        {
            if (sceneLoading || mb.destroyed) return;
            bool active = mb.gameObject.activeInHierarchy;
            if (active && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed) return;
                active = mb.gameObject.activeInHierarchy;
            }
            bool should = active && mb.enabledFlag && mb.awoken;
            if (should && !mb.enabledState)
            {
                mb.enabledState = true;
                Send(mb, "OnEnable");
                if (!mb.startDone && !mb.startQueued) { mb.startQueued = true; startQueue.Add(mb); }
            }
            else if (!should && mb.enabledState)
            {
                mb.enabledState = false;
                Send(mb, "OnDisable");
            }
            if (!mb.gameObject.activeInHierarchy) Coroutines.StopAll(mb);
        }

        /// <summary>Reconciles every behaviour under the object (after SetActive or re-parenting).</summary>
        internal static void Refresh(GameObject go)
        {
            if (sceneLoading) return;
            var list = new List<MonoBehaviour>();
            Collect(go.transform, list);
            foreach (MonoBehaviour mb in list) Reconcile(mb);
        }

        static void Collect(Transform t, List<MonoBehaviour> list)
        {
            foreach (Component c in t.gameObject.components) if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            foreach (Transform child in t.children) Collect(child, list);
        }

        /// <summary>Runs Awake for every pending behaviour, then OnEnable, in creation order.</summary>
        internal static void EndSceneLoad()
        {
            sceneLoading = false;
            MonoBehaviour[] all = behaviours.ToArray();
            Array.Sort(all, (a, b) => a.instanceId.CompareTo(b.instanceId));
            foreach (MonoBehaviour mb in all)
            {
                if (mb.destroyed || mb.awoken || !mb.gameObject.activeInHierarchy) continue;
                mb.awoken = true;
                Send(mb, "Awake");
            }
            foreach (MonoBehaviour mb in all) if (!mb.destroyed && mb.awoken) Reconcile(mb);
        }

        internal static void RunStarts()
        {
            for (int guard = 0; guard < 100 && startQueue.Count > 0; guard++)
            {
                MonoBehaviour[] batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.startQueued = false;
                    if (mb.destroyed || mb.startDone || !mb.enabledState) continue;
                    mb.startDone = true;
                    Send(mb, "Start");
                }
            }
        }

        internal static void RunUpdates(bool late)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.enabledState || !mb.startDone) continue;
                Action a = late ? mb.lateUpdateCall : mb.updateCall;
                if (a != null) Call(a);
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (shuttingDown) { DestroyNow(obj); return; }
            destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        /// <summary>Destroys the queued objects whose time has come (end of frame).</summary>
        internal static void ProcessDestroyQueue()
        {
            if (destroyQueue.Count == 0) return;
            var due = destroyQueue.FindAll(d => d.at <= Time.timeAsDouble + 1e-9);
            destroyQueue.RemoveAll(d => d.at <= Time.timeAsDouble + 1e-9);
            foreach (var d in due) if (!d.obj.destroyed) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.owner.components.Remove(c);
                    break;
                default:
                    if (obj is ScriptableObject so) { Send(so, "OnDisable"); Send(so, "OnDestroy"); }
                    obj.destroyed = true;
                    obj.OnDestroyedByEngine();
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) DestroyGameObject(child.gameObject);
            foreach (Component c in go.components.ToArray()) DestroyComponent(c);
            go.transform.parentRef?.children.Remove(go.transform);
            go.transform.parentRef = null;
            go.destroyed = true;
            go.OnDestroyedByEngine();
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.enabledState) { mb.enabledState = false; Send(mb, "OnDisable"); }
                if (mb.awoken) Send(mb, "OnDestroy");
                Coroutines.StopAll(mb);
            }
            c.destroyed = true;
            c.OnDestroyedByEngine();
        }

        /// <summary>Drops destroyed objects from the registry lists.</summary>
        internal static void Compact()
        {
            gameObjects.RemoveAll(g => g.destroyed);
            components.RemoveAll(c => c.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        /// <summary>Live objects of type T in creation order (active ones only unless inactive is Include).</summary>
        internal static List<T> FindAll<T>(FindObjectsInactive inactive, bool firstOnly = false) where T : Object
        {
            var r = new List<T>();
            bool include = inactive == FindObjectsInactive.Include;
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
            {
                foreach (GameObject go in gameObjects.ToArray())
                {
                    if (go.destroyed || (!include && !go.activeInHierarchy) || (include && !go.InScene)) continue;
                    r.Add((T)(Object)go);
                    if (firstOnly) return r;
                }
            }
            if (typeof(T) == typeof(GameObject)) return r;
            foreach (Component c in components.ToArray())
            {
                if (c.destroyed || !(c is T t) || (!include && !c.gameObject.activeInHierarchy) || (include && !c.gameObject.InScene)) continue;
                r.Add(t);
                if (firstOnly) return r;
            }
            return r;
        }

        /// <summary>OnApplicationQuit, then OnDisable/OnDestroy of every live object.</summary>
        internal static void Shutdown()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.awoken && mb.gameObject.activeInHierarchy) Send(mb, "OnApplicationQuit");
            }
            shuttingDown = true;
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed && go.transform.parentRef == null) DestroyGameObject(go);
            }
            destroyQueue.Clear();
            Coroutines.running.Clear();
            Compact();
        }

        /// <summary>Forgets every object without running messages.</summary>
        internal static void Clear()
        {
            foreach (GameObject go in gameObjects) go.destroyed = true;
            foreach (Component c in components) c.destroyed = true;
            gameObjects.Clear();
            components.Clear();
            behaviours.Clear();
            startQueue.Clear();
            destroyQueue.Clear();
            Coroutines.running.Clear();
            sceneLoading = false;
            shuttingDown = false;
        }
    }
}
