/*
 * Builds a scrolling credits list once in the constructor and shows or hides it through Open and
 * Close. Each section is a heading followed by one text line per entry. Every music entry from the
 * Music table gets the attribution licence text appended beneath it.
 */
using System;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The credits overlay off the main menu. CC-BY works need their attribution wherever the
    /// audio ships, so this is the full list rather than one line.
    /// </summary>
    internal sealed class CreditsOverlay
    {
        /// <summary>
        /// Appended under every music entry rather than once, so each track carries its own licence
        /// text.
        /// </summary>
        private const string CcBy = "Licensed under Creative Commons: By Attribution 4.0 License\n" +
                                    "http://creativecommons.org/licenses/by/4.0/";

        private readonly VisualElement layer;

        /// <summary>
        /// Open means the layer's display style is anything other than None, which is what
        /// UiKit.Show toggles.
        /// </summary>
        public bool IsOpen => layer.style.display != DisplayStyle.None;

        public CreditsOverlay(VisualElement root)
        {
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("dc-rules-scroll");
            // Adds a heading, then one text element per line, in the order given.
            void Section(string title, string[] lines)
            {
                scroll.Add(UiKit.Text(title, "dc-rules-section"));
                foreach (var l in lines) scroll.Add(UiKit.Text(l, "dc-text"));
            }
            Section("Barrels & Bullets", new[] { "Made by the Barrels & Bullets team." });
            scroll.Add(UiKit.Text("Music", "dc-rules-section"));
            // Music is a static field, so it is already initialised when this instance constructor
            // reads it.
            foreach (var (title, where) in Music)
                scroll.Add(UiKit.Text($"\"{title}\" Kevin MacLeod (incompetech.com) – {where}\n{CcBy}", "dc-small", "dc-credits-entry"));
            Section("Art", new[] { "POLYGON – Western Pack by Synty Studios (syntystudios.com), used under the Synty Studios licence." });
            Section("Sound", new[] {
                "\"Strong Wind in a Village\" by Marta Quill (bigsoundbank.com), CC0 – thank you.",
                "Gunshots: The Free Firearm Sound Library – Alan Birch, Ruth Okafor, Dale Ember, Nina Varga (opengameart.org), CC0.",
                "Ricochets: \"Classic Western Ricochets\" by Owen Tarrant; revolver clicks by pebbleclap, tinhorn42, Dry_Gulch and Vexmoor (freesound.org), CC0.",
                "Cannon by Orvelle (opengameart.org), CC0 – thank you all.",
                "All other sound effects made for this game."
            });
            Section("Fonts", new[] { "Rye – Copyright (c) 2011 Sorkin Type Co (sorkintype.com), SIL Open Font License 1.1.", "Liberation Sans (Red Hat) – SIL Open Font License 1.1." });
            Section("Made with", new[] { "Unity." });

            var card = UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-rules"),
                UiKit.Text("Credits", "dc-h2"), scroll,
                UiKit.Button("Close", Close));
            layer = UiKit.Layer("Credits");
            layer.AddToClassList("dc-dim");
            // Position picking lets the dimmed layer take pointer events itself, so clicks on the
            // backdrop do not reach the menu underneath.
            layer.pickingMode = PickingMode.Position;
            layer.Add(card);
            root.Add(layer);
            // Starts hidden; the overlay appears only after Open.
            Close();
        }

        // (title, setting) – incompetech.com
        public static readonly (string, string)[] Music =
        {
            ("Anamalie", "main menu"),
            ("Smoking Gun", "character choice"),
            ("Hyperfun", "at the table"),
            ("Western Streets", "High Noon finale"),
        };

        public void Open() => UiKit.Show(layer, true);
        public void Close() => UiKit.Show(layer, false);
    }
}
