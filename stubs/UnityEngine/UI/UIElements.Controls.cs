// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real package: the controls the
// screens build. Value fields raise ChangeEvent only when the value really changes and the field is
// in a panel; SetValueWithoutNotify never does; sliders clamp (also when their range changes).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An element showing text.</summary>
    public class TextElement : VisualElement
    {
        string content = string.Empty;

        /// <summary>The text, stored verbatim (rich-text tags included).</summary>
        public virtual string text
        {
            get => content;
            set
            {
                string v = value ?? string.Empty;
                if (v == content) return;
                content = v;
                LayoutChanged();
            }
        }

        /// <summary>Whether rich-text tags are interpreted.</summary>
        public bool enableRichText { get; set; } = true;
    }

    /// <summary>A text label.</summary>
    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    /// <summary>A button running its action when clicked while enabled.</summary>
    public class Button : TextElement
    {
        /// <summary>Raised when the button is clicked.</summary>
        public event Action clicked;

        public Button(Action clickEvent) { clicked += clickEvent; }

        internal override void OnClickDefault() => clicked?.Invoke();
    }

    /// <summary>A control holding a value of type T.</summary>
    public interface INotifyValueChanged<T>
    {
    }

    /// <summary>Value-changed callback registration.</summary>
    public static class INotifyValueChangedExtensions
    {
        /// <summary>Registers a ChangeEvent&lt;T&gt; callback on the control.</summary>
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>Base of the value fields.</summary>
    public abstract class BaseField<TValue> : VisualElement, INotifyValueChanged<TValue>
    {
        TValue current;

        protected BaseField(string label) { this.label = label; }

        /// <summary>The field's label text.</summary>
        public string label { get; set; }

        /// <summary>The value; setting a different one raises ChangeEvent while in a panel.</summary>
        public virtual TValue value
        {
            get => current;
            set
            {
                TValue v = Coerce(value);
                if (EqualityComparer<TValue>.Default.Equals(current, v)) return;
                TValue was = current;
                current = v;
                if (panel != null) EventDispatch.Send(new ChangeEvent<TValue> { previousValue = was, newValue = v }, this);
            }
        }

        /// <summary>Sets the value without raising ChangeEvent.</summary>
        public virtual void SetValueWithoutNotify(TValue newValue) => current = Coerce(newValue);

        internal virtual TValue Coerce(TValue v) => v;
    }

    /// <summary>Placeholder and other editing settings of a text input.</summary>
    public interface ITextEdition
    {
        /// <summary>Text shown while the field is empty.</summary>
        string placeholder { get; set; }
    }

    /// <summary>A text input field.</summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { SetValueWithoutNotify(string.Empty); }

        /// <summary>Largest number of characters (-1 = no limit).</summary>
        public int maxLength { get; set; } = -1;
        /// <summary>Whether the field takes several lines.</summary>
        public bool multiline { get; set; }
        /// <summary>Vertical scroller of a multiline field.</summary>
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        /// <summary>Editing settings (placeholder).</summary>
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; } = string.Empty;

        internal override string Coerce(string v) => v ?? string.Empty;
    }

    /// <summary>Base of the sliders: the value is kept within [lowValue, highValue].</summary>
    public abstract class BaseSlider<TValue> : BaseField<TValue> where TValue : IComparable<TValue>
    {
        TValue low, high;

        internal BaseSlider(string label, TValue start, TValue end) : base(label)
        {
            low = start;
            high = end;
            SetValueWithoutNotify(value);
        }

        /// <summary>The low end; changing it re-clamps the value (which may raise ChangeEvent).</summary>
        public TValue lowValue
        {
            get => low;
            set { if (low.CompareTo(value) != 0) { low = value; this.value = this.value; } }
        }

        /// <summary>The high end; changing it re-clamps the value (which may raise ChangeEvent).</summary>
        public TValue highValue
        {
            get => high;
            set { if (high.CompareTo(value) != 0) { high = value; this.value = this.value; } }
        }

        internal override TValue Coerce(TValue v)
        {
            TValue min = low.CompareTo(high) <= 0 ? low : high, max = low.CompareTo(high) <= 0 ? high : low;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    /// <summary>A float slider.</summary>
    public class Slider : BaseSlider<float>
    {
        public Slider(string label, float start, float end) : base(label, start, end) { }
    }

    /// <summary>An int slider.</summary>
    public class SliderInt : BaseSlider<int>
    {
        public SliderInt(int start, int end) : base(null, start, end) { }
    }

    /// <summary>A check box; a click flips it.</summary>
    public class Toggle : BaseField<bool>
    {
        internal Foldout owner;

        public Toggle(string label) : base(label) { }

        internal string text { get; set; }

        internal override void OnClickDefault()
        {
            if (owner != null) owner.value = !owner.value;
            else value = !value;
        }
    }

    /// <summary>A drop-down choice of strings.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField(string label) : base(label) { }

        /// <summary>The choices.</summary>
        public List<string> choices { get; set; } = new List<string>();
        /// <summary>Index of the value in choices, -1 when it is not one of them.</summary>
        public int index => choices == null ? -1 : choices.IndexOf(value);
    }

    /// <summary>A collapsible section: a header toggle and a content container.</summary>
    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        readonly Toggle header = new Toggle(null);
        readonly VisualElement content = new VisualElement();
        bool open = true;

        public Foldout()
        {
            header.owner = this;
            HierarchyAdd(header);
            HierarchyAdd(content);
        }

        internal override VisualElement ContentContainer => content;

        /// <summary>Header text.</summary>
        public string text { get => header.text; set { header.text = value; LayoutChanged(); } }

        /// <summary>Expanded; false hides the content.</summary>
        public bool value
        {
            get => open;
            set
            {
                if (open == value) return;
                SetValueWithoutNotify(value);
                if (panel != null) EventDispatch.Send(new ChangeEvent<bool> { previousValue = !value, newValue = value }, this);
            }
        }

        /// <summary>Expands or collapses without raising ChangeEvent.</summary>
        public void SetValueWithoutNotify(bool newValue)
        {
            open = newValue;
            header.SetValueWithoutNotify(newValue);
            content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>A scrolling container; Add/Clear act on its content, of which it shows at most eight lines.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new VisualElement();
        Vector2 offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode) { mode = scrollViewMode; HierarchyAdd(content); }

        internal override VisualElement ContentContainer => content;
        internal readonly ScrollViewMode mode;

        /// <summary>Scroll position of the content (kept within it by the layout).</summary>
        public Vector2 scrollOffset { get => offset; set { offset = value; LayoutChanged(); } }
        /// <summary>Horizontal scroller visibility (kept as set).</summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
    }
}
