// Stand-in for Unity's TextMesh Pro package (TMPro), not the real package: text components keep
// their settings and measure text with fixed glyph metrics; nothing is rendered.
using System;

namespace TMPro
{
    /// <summary>How a font asset gets its glyphs.</summary>
    public enum AtlasPopulationMode { Static = 0 }

    /// <summary>Text wrapping of a text component.</summary>
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    /// <summary>A font asset; the stand-in has every glyph.</summary>
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        static TMP_FontAsset fallback;

        /// <summary>Static: the atlas holds every glyph already.</summary>
        public AtlasPopulationMode atlasPopulationMode => AtlasPopulationMode.Static;

        /// <summary>Adds glyphs to the atlas; none are ever missing here.</summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = string.Empty;
            return true;
        }

        internal static TMP_FontAsset Default => fallback != null ? fallback : (fallback = CreateInstance<TMP_FontAsset>());
    }

    /// <summary>Base of the TextMesh Pro text components.</summary>
    [UnityEngine.RequireComponent(typeof(UnityEngine.RectTransform))]
    public abstract class TMP_Text : UnityEngine.MonoBehaviour
    {
        string content = string.Empty;

        /// <summary>Glyph advance and line height as fractions of the font size.</summary>
        const float Advance = 0.55f, LineHeight = 1.2f;

        /// <summary>The text shown.</summary>
        public string text { get => content; set => content = value ?? string.Empty; }
        /// <summary>Vertex colour of the text.</summary>
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        /// <summary>Point size.</summary>
        public float fontSize { get; set; } = 36f;
        /// <summary>Largest size auto-sizing may use.</summary>
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>Whether the size is fitted to the rect.</summary>
        public bool enableAutoSizing { get; set; }
        /// <summary>Wrapping mode.</summary>
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>The font asset (the shared default one).</summary>
        public TMP_FontAsset font => TMP_FontAsset.Default;

        /// <summary>The RectTransform of this text.</summary>
        public UnityEngine.RectTransform rectTransform =>
            transform as UnityEngine.RectTransform ?? (UnityEngine.RectTransform)gameObject.AddComponent(typeof(UnityEngine.RectTransform));

        /// <summary>Size units per point: world-space text is a tenth of UI text.</summary>
        internal virtual float UnitsPerPoint => 1f;

        /// <summary>Width and height the text would take at the current size, wrapped to width when wrapping.</summary>
        public UnityEngine.Vector2 GetPreferredValues(string text, float width, float height)
        {
            float glyph = fontSize * UnitsPerPoint * Advance, line = fontSize * UnitsPerPoint * LineHeight;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && !float.IsInfinity(width) && width > 0f;
            float widest = 0f;
            int lines = 0;
            foreach (string para in (text ?? string.Empty).Split('\n'))
            {
                if (!wrap) { lines++; widest = Math.Max(widest, para.Length * glyph); continue; }
                float run = 0f;
                int count = 1;
                foreach (string word in para.Split(' '))
                {
                    float w = word.Length * glyph;
                    float next = run == 0f ? w : run + glyph + w;
                    if (next > width && run > 0f) { count++; widest = Math.Max(widest, run); run = w; }
                    else run = next;
                }
                widest = Math.Max(widest, run);
                lines += count;
            }
            return new UnityEngine.Vector2(widest, lines * line);
        }
    }

    /// <summary>World-space text (on a MeshRenderer in Unity).</summary>
    public class TextMeshPro : TMP_Text
    {
        internal override float UnitsPerPoint => 0.1f;
    }
}
