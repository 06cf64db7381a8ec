// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real package: the events the game
// registers for, dispatched synchronously along the path root..target (trickle-down, then bubble-up).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An event callback.</summary>
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Base of every event.</summary>
    public abstract class EventBase
    {
        /// <summary>The element the event was sent to (the deepest one on the path).</summary>
        public IEventHandler target { get; internal set; }
        internal virtual bool Bubbles => true;
        internal virtual bool TricklesDown => true;
        /// <summary>Pointer-like events skip the callbacks of disabled elements.</summary>
        internal virtual bool SkipsDisabled => false;
    }

    /// <summary>Base of a concrete event type.</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    /// <summary>A click (pointer down and up on the same element).</summary>
    public class ClickEvent : EventBase<ClickEvent>
    {
        internal override bool SkipsDisabled => true;
    }

    /// <summary>The pointer entered the element or one of its descendants (sent to that element only).</summary>
    public class PointerEnterEvent : EventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
        internal override bool SkipsDisabled => true;
    }

    /// <summary>The pointer left the element and its descendants (sent to that element only).</summary>
    public class PointerLeaveEvent : EventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
        internal override bool SkipsDisabled => true;
    }

    /// <summary>A field's value changed.</summary>
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>The value after the change.</summary>
        public T newValue { get; internal set; }
        internal T previousValue;
    }

    static class EventDispatch
    {
        /// <summary>Sends evt to target: trickle-down callbacks root..target, then bubble callbacks target..root.</summary>
        internal static void Send(EventBase evt, VisualElement target)
        {
            evt.target = target;
            var path = new List<VisualElement>();
            for (VisualElement e = target; e != null; e = e.parent) path.Add(e);
            if (evt.TricklesDown)
                for (int i = path.Count - 1; i >= 1; i--) Deliver(evt, path[i], true);
            Deliver(evt, target, true);
            Deliver(evt, target, false);
            if (evt.Bubbles)
                for (int i = 1; i < path.Count; i++) Deliver(evt, path[i], false);
        }

        static void Deliver(EventBase evt, VisualElement e, bool trickle)
        {
            if (evt.SkipsDisabled && !e.enabledInHierarchy) return;
            e.Invoke(evt, trickle);
        }

        /// <summary>A click on target: the ClickEvent, then the default action of the nearest enabled Button/Toggle on the path.</summary>
        internal static void Click(VisualElement target)
        {
            if (target == null) return;
            var path = new List<VisualElement>();
            for (VisualElement e = target; e != null; e = e.parent) path.Add(e);
            Send(new ClickEvent(), target);
            foreach (VisualElement e in path)
            {
                if (e is Button || e is Toggle)
                {
                    if (e.enabledInHierarchy) e.OnClickDefault();
                    return;
                }
            }
        }
    }
}
