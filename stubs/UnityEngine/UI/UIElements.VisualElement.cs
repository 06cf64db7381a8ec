// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real package: the element tree,
// class lists, inline styles, a simple box layout, callbacks and the scheduler. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Something that receives events.</summary>
    public interface IEventHandler { }

    /// <summary>Holds the event callbacks of an element.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Entry { public Type type; public Delegate callback; public Action<EventBase> invoke; public bool trickle; }
        List<Entry> callbacks;

        /// <summary>Adds a callback for events of type T (bubble phase unless TrickleDown).</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<Entry>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (Entry e in callbacks) if (e.type == typeof(TEventType) && e.trickle == trickle && e.callback.Equals(callback)) return;
            callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, invoke = evt => callback((TEventType)evt), trickle = trickle });
        }

        internal void Invoke(EventBase evt, bool trickle)
        {
            if (callbacks == null) return;
            Type t = evt.GetType();
            foreach (Entry e in callbacks.ToArray()) if (e.type == t && e.trickle == trickle) e.invoke(evt);
        }
    }

    /// <summary>An element that can take keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        /// <summary>Gives this element the panel's focus.</summary>
        public virtual void Focus()
        {
            if (this is VisualElement ve && ve.panel is Panel p) p.focused = ve;
        }
    }

    /// <summary>Schedules actions on an element (element.schedule).</summary>
    public interface IVisualElementScheduler
    {
        /// <summary>Runs the action at the next scheduler tick (once).</summary>
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// <summary>A scheduled action.</summary>
    public interface IVisualElementScheduledItem
    {
        /// <summary>Cancels a pending run and runs once after delayMs milliseconds.</summary>
        IVisualElementScheduledItem ExecuteLater(long delayMs);
    }

    /// <summary>The base UI element.</summary>
    public class VisualElement : Focusable, IResolvedStyle, IVisualElementScheduler
    {
        internal static int layoutEpoch;
        internal static void LayoutChanged() => layoutEpoch++;

        readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly InlineStyle inline = new InlineStyle();
        VisualElement hierarchyParent;
        internal Panel ownPanel;                 // set only on a panel's root
        internal List<ScheduledItem> scheduled;
        internal bool repaintDirty;
        internal Rect laid = new Rect(0f, 0f, float.NaN, float.NaN), world = new Rect(0f, 0f, float.NaN, float.NaN);
        internal float measuredW, measuredH;
        bool enabledSelfFlag = true;
        Action<MeshGenerationContext> generate;

        /// <summary>Element name (used by the screens as layer names).</summary>
        public string name { get; set; } = string.Empty;
        /// <summary>Whether picking can return this element.</summary>
        public PickingMode pickingMode { get; set; }
        /// <summary>The inline style; values are kept as set.</summary>
        public IStyle style => inline;
        /// <summary>The computed style.</summary>
        public IResolvedStyle resolvedStyle => this;
        /// <summary>The scheduler of this element.</summary>
        public IVisualElementScheduler schedule => this;
        /// <summary>Custom drawing callback; run by the panel after MarkDirtyRepaint.</summary>
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => generate;
            set { generate = value; repaintDirty = true; }
        }

        /// <summary>Where Add/Clear/Children/childCount act (a ScrollView or Foldout's content).</summary>
        internal virtual VisualElement ContentContainer => this;

        /// <summary>The parent in the hierarchy (null for a root).</summary>
        public VisualElement parent => hierarchyParent;
        /// <summary>The panel this element is attached to, else null.</summary>
        public IPanel panel => AttachedPanel;

        internal Panel AttachedPanel
        {
            get
            {
                VisualElement e = this;
                while (e.hierarchyParent != null) e = e.hierarchyParent;
                return e.ownPanel;
            }
        }

        /// <summary>Number of children (of the content container).</summary>
        public int childCount => ContentContainer.kids.Count;
        /// <summary>Child at index (of the content container).</summary>
        public VisualElement this[int index] => ContentContainer.kids[index];
        /// <summary>The children (of the content container).</summary>
        public IEnumerable<VisualElement> Children() => ContentContainer.kids.ToArray();

        internal List<VisualElement> HierarchyChildren => kids;

        /// <summary>Appends a child (to the content container).</summary>
        public void Add(VisualElement child)
        {
            VisualElement c = ContentContainer;
            if (c != this) { c.Add(child); return; }
            HierarchyAdd(child);
        }

        internal void HierarchyAdd(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            child.RemoveFromHierarchy();
            kids.Add(child);
            child.hierarchyParent = this;
            LayoutChanged();
        }

        /// <summary>Removes every child (of the content container).</summary>
        public void Clear()
        {
            VisualElement c = ContentContainer;
            foreach (VisualElement k in c.kids) k.hierarchyParent = null;
            c.kids.Clear();
            LayoutChanged();
        }

        /// <summary>Removes the child at index (of the content container).</summary>
        public void RemoveAt(int index)
        {
            VisualElement c = ContentContainer;
            VisualElement k = c.kids[index];
            c.kids.RemoveAt(index);
            k.hierarchyParent = null;
            LayoutChanged();
        }

        /// <summary>Takes this element out of its parent.</summary>
        public void RemoveFromHierarchy()
        {
            if (hierarchyParent == null) return;
            hierarchyParent.kids.Remove(this);
            hierarchyParent = null;
            LayoutChanged();
        }

        /// <summary>Moves this element last among its siblings (drawn and picked on top).</summary>
        public void BringToFront()
        {
            if (hierarchyParent == null) return;
            hierarchyParent.kids.Remove(this);
            hierarchyParent.kids.Add(this);
            LayoutChanged();
        }

        /// <summary>The nearest ancestor of type T, else null.</summary>
        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = hierarchyParent; e != null; e = e.hierarchyParent) if (e is T t) return t;
            return null;
        }

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        /// <summary>Whether the element has the class.</summary>
        public bool ClassListContains(string cls) => classes.Contains(cls);
        /// <summary>The element's classes.</summary>
        public IEnumerable<string> GetClasses() => classes.ToArray();

        /// <summary>Enables or disables this element (and so its subtree).</summary>
        public void SetEnabled(bool value) => enabledSelfFlag = value;
        /// <summary>Enabled itself and through all ancestors.</summary>
        public bool enabledInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.hierarchyParent) if (!e.enabledSelfFlag) return false;
                return true;
            }
        }

        /// <summary>Asks for generateVisualContent to run again at the next panel tick.</summary>
        public void MarkDirtyRepaint() => repaintDirty = true;

        /// <summary>Position and size relative to the parent; NaN size while not in a panel.</summary>
        public Rect layout
        {
            get
            {
                Panel p = AttachedPanel;
                if (p == null) return new Rect(0f, 0f, float.NaN, float.NaN);
                p.EnsureLayout();
                return laid;
            }
        }

        /// <summary>The rectangle in panel coordinates.</summary>
        public Rect worldBound
        {
            get
            {
                Panel p = AttachedPanel;
                if (p == null) return new Rect(0f, 0f, float.NaN, float.NaN);
                p.EnsureLayout();
                return world;
            }
        }

        /// <summary>The inner rectangle in local coordinates (no padding in the stand-in).</summary>
        public Rect contentRect { get { Rect r = layout; return new Rect(0f, 0f, r.width, r.height); } }

        /// <summary>A panel point in this element's local coordinates.</summary>
        public Vector2 WorldToLocal(Vector2 p) { Rect w = worldBound; return new Vector2(p.x - w.x, p.y - w.y); }

        DisplayStyle IResolvedStyle.display
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.hierarchyParent) if (e.DisplayNone) return DisplayStyle.None;
                return DisplayStyle.Flex;
            }
        }

        float IResolvedStyle.opacity { get { StyleFloat o = inline.opacity; return o.keyword == StyleKeyword.Undefined ? o.value : 1f; } }
        float IResolvedStyle.width => layout.width;

        internal bool DisplayNone { get { var d = inline.display; return d.keyword == StyleKeyword.Undefined && d.value == DisplayStyle.None; } }
        internal bool HiddenSelf { get { var v = inline.visibility; return v.keyword == StyleKeyword.Undefined ? v.value == Visibility.Hidden : false; } }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem(this, timerUpdateEvent);
            item.ExecuteLater(0);
            return item;
        }

        /// <summary>Stand-in only: clicks this element (ClickEvent trickle-down then bubble; Buttons run their action, Toggles flip).</summary>
        public void StandInClick() => EventDispatch.Click(this);

        internal virtual void OnClickDefault() { }
    }

    /// <summary>One scheduled action of an element; run by the panel's tick.</summary>
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly VisualElement element;
        readonly Action action;
        internal long dueMs;

        internal ScheduledItem(VisualElement element, Action action) { this.element = element; this.action = action; }

        internal static long NowMs => (long)(Time.unscaledTime * 1000f);

        public IVisualElementScheduledItem ExecuteLater(long delayMs)
        {
            dueMs = NowMs + Math.Max(0, delayMs);
            element.scheduled ??= new List<ScheduledItem>();
            if (!element.scheduled.Contains(this)) element.scheduled.Add(this);
            return this;
        }

        internal void Run()
        {
            element.scheduled.Remove(this);
            action?.Invoke();
        }
    }
}
