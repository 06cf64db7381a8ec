// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real package: the inline style
// values and enums. Values are kept as set and compared by value; no style sheets exist.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's inline style values. Each Style struct pairs a value with a
    /// StyleKeyword, converts implicitly from a plain value or a keyword, and compares equal only
    /// when both keyword and value match, so 10f and new Length(10) agree but 10px and 10% differ.
    /// InlineStyle starts every property at keyword Null. Its display, flexGrow, size and position
    /// setters bump VisualElement's shared layout counter.
    /// </summary>
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    /// <summary>
    /// WhiteSpace holds only Normal here, while Unity's enum also has NoWrap.
    /// </summary>
    public enum WhiteSpace { Normal = 0 }
    /// <summary>Style keywords; Undefined means a plain value, Null means "not set inline".</summary>
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3 }
    /// <summary>
    /// ScrollViewMode has only Vertical here, while Unity's also has Horizontal and
    /// VerticalAndHorizontal.
    /// </summary>
    public enum ScrollViewMode { Vertical = 0 }
    /// <summary>
    /// AlwaysVisible (1) is absent here, though Unity's ScrollerVisibility has it between Auto and
    /// Hidden.
    /// </summary>
    public enum ScrollerVisibility { Auto = 0, Hidden = 2 }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum LineCap { Butt = 0, Round = 1 }
    public enum ArcDirection { Clockwise = 0 }
    /// <summary>Unit of a Length.</summary>
    public enum LengthUnit { Pixel = 0, Percent = 1 }

    /// <summary>A length in pixels or percent.</summary>
    public struct Length : IEquatable<Length>
    {
        /// <summary>The number.</summary>
        public float value { get; set; }
        /// <summary>Pixels or percent.</summary>
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }

        /// <summary>A percentage of the parent's size.</summary>
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value.Equals(o.value) && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>An inline length value or keyword.</summary>
    public struct StyleLength : IEquatable<StyleLength>
    {
        /// <summary>The length (meaningful when keyword is Undefined).</summary>
        public Length value { get; set; }
        /// <summary>The keyword.</summary>
        public StyleKeyword keyword { get; set; }

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    /// <summary>An inline float value or keyword.</summary>
    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    /// <summary>An inline colour value or keyword.</summary>
    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public bool Equals(StyleColor o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>An inline enum value or keyword; compares equal to a plain T through the implicit conversion.</summary>
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    /// <summary>An inline background image or keyword.</summary>
    public struct StyleBackground : IEquatable<StyleBackground>
    {
        internal Texture2D texture;
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Texture2D v) { texture = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { texture = null; keyword = k; }

        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public bool Equals(StyleBackground o) => keyword == o.keyword && ReferenceEquals(texture, o.texture);
        public override bool Equals(object o) => o is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(texture, keyword);
    }

    /// <summary>A scale transform.</summary>
    public struct Scale
    {
        /// <summary>
        /// The vector is dropped in this stub, so a Scale keeps nothing, whereas Unity's Scale
        /// stores it and returns it from its value property.
        /// </summary>
        public Scale(Vector3 scale) { }
    }

    /// <summary>An inline scale or keyword.</summary>
    public struct StyleScale
    {
        /// <summary>
        /// Both constructors ignore their argument, so a StyleScale here holds neither value nor
        /// keyword, unlike Unity's, which keeps both.
        /// </summary>
        public StyleScale(Scale v) { }
        public StyleScale(StyleKeyword k) { }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    /// <summary>A translation.</summary>
    public struct Translate
    {
        /// <summary>
        /// The x and y lengths are dropped in this stub, while Unity's Translate stores them.
        /// </summary>
        public Translate(Length x, Length y) { }
    }

    /// <summary>An inline translation or keyword.</summary>
    public struct StyleTranslate
    {
        /// <summary>
        /// Both constructors ignore their argument here, while Unity's StyleTranslate keeps the
        /// translation and the keyword.
        /// </summary>
        public StyleTranslate(Translate v) { }
        public StyleTranslate(StyleKeyword k) { }

        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    /// <summary>The inline style of an element (element.style).</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only a small subset of inline properties is declared here; Unity's IStyle also has
        /// margins, padding, flex direction and many more.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleFloat opacity { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor color { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
    }

    /// <summary>The computed style of an element (element.resolvedStyle).</summary>
    public interface IResolvedStyle
    {
        /// <summary>None when this element or an ancestor is display None.</summary>
        DisplayStyle display { get; }
        /// <summary>
        /// Only display, opacity and width are declared here, while Unity's IResolvedStyle exposes
        /// many more computed values such as height and colours.
        /// </summary>
        float opacity { get; }
        /// <summary>Laid-out width (NaN before the element is in a panel).</summary>
        float width { get; }
    }

    /// <summary>An element's inline style; every unset property reads back as keyword Null.</summary>
    sealed class InlineStyle : IStyle
    {
        StyleEnum<DisplayStyle> displayV = StyleKeyword.Null;
        StyleEnum<Visibility> visibilityV = StyleKeyword.Null;
        StyleFloat flexGrowV = StyleKeyword.Null;
        StyleLength widthV = StyleKeyword.Null, heightV = StyleKeyword.Null, leftV = StyleKeyword.Null,
            topV = StyleKeyword.Null, rightV = StyleKeyword.Null, bottomV = StyleKeyword.Null;

        // Layout-affecting properties bump the layout epoch when set.
        public StyleEnum<DisplayStyle> display { get => displayV; set { displayV = value; VisualElement.LayoutChanged(); } }
        public StyleEnum<Visibility> visibility { get => visibilityV; set => visibilityV = value; }
        public StyleFloat flexGrow { get => flexGrowV; set { flexGrowV = value; VisualElement.LayoutChanged(); } }
        public StyleLength width { get => widthV; set { widthV = value; VisualElement.LayoutChanged(); } }
        public StyleLength height { get => heightV; set { heightV = value; VisualElement.LayoutChanged(); } }
        public StyleLength left { get => leftV; set { leftV = value; VisualElement.LayoutChanged(); } }
        public StyleLength top { get => topV; set { topV = value; VisualElement.LayoutChanged(); } }
        public StyleLength right { get => rightV; set { rightV = value; VisualElement.LayoutChanged(); } }
        public StyleLength bottom { get => bottomV; set { bottomV = value; VisualElement.LayoutChanged(); } }
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
    }
}
