/*
 * Builds a hidden settings layer whose controls apply each change immediately. Language goes
 * through Localization, display mode and resolution through Screen, and the graphics preset
 * through QualitySettings with the choice saved in PlayerPrefs. Scene, tip, volume and
 * look-sensitivity values are written to the objects that own them. Open refreshes every selection
 * mark and the resolution list from the current engine and static state before showing the layer,
 * so the panel reflects changes made elsewhere. Close hides the layer and runs the callback handed
 * to Open at most once. ApplySaved is static and runs at startup, first migrating the older
 * quality key and then applying the saved preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The game menu in the saloon style: language, display mode and resolution,
    /// graphics quality for weaker PCs, card scenes, tips, volumes and the
    /// mouse-look speed. Choices are applied at once, closing is just Done.
    /// </summary>
    internal sealed class SettingsScreen
    {
        /// <summary>
        /// Older PlayerPrefs key; ApplySaved only reads it to seed Quality3Key.
        /// </summary>
        public const string QualityKey = "dc.quality";
        /// <summary>
        /// Button indices 0–2 map to quality levels by name in QualitySettings.names, not by
        /// position.
        /// </summary>
        static readonly string[] LevelNames = { "Mobile", "Medium", "PC" };

        readonly VisualElement layer;
        readonly Label languageHint;

        readonly Button[] displayButtons;
        readonly DropdownField resolution;
        readonly Button[] qualityButtons;
        readonly Button[] sceneButtons;
        readonly Button[] tipButtons;
        readonly Button[] languageButtons;
        readonly Slider sensitivity;
        /// <summary>
        /// Runs parallel to the dropdown choices: dropdown entry i is resolutions[i].
        /// FillResolutions rebuilds both together.
        /// </summary>
        readonly List<Resolution> resolutions = new List<Resolution>();
        /// <summary>
        /// Callback from Open; Close clears it so it fires at most once per opening.
        /// </summary>
        Action onClose;

        public SettingsScreen(VisualElement root, AudioDirector audio, TableInput input,
                              Func<bool> canChangeLanguage = null)
        {
            // Creates one button per language in Loc.All order. Mark indexes these buttons by
            // (int)Loc.Current, so Loc.All must list languages in enum order.
            languageButtons = Loc.All.Select(l => Choice(Loc.NativeName(l), () =>
            {
                // If the guard refuses, the language stays as it is and the hint appears instead;
                // with no guard, the change is always allowed.
                if (canChangeLanguage != null && !canChangeLanguage())
                {
                    UiKit.Show(languageHint, true);
                    return;
                }
                Localization.Choose(l);
                Mark(languageButtons, (int)Loc.Current);
            })).ToArray();
            // The lambdas above use languageHint only when clicked, so assigning it after they are
            // created is enough.
            languageHint = UiKit.Text("Change the language in the main menu.", "dc-small", "dc-muted");
            UiKit.Show(languageHint, false);
            displayButtons = new[]
            {
                Choice("Fullscreen", () => SetDisplay(FullScreenMode.FullScreenWindow)),
                Choice("Windowed", () => SetDisplay(FullScreenMode.Windowed))
            };
            resolution = new DropdownField(Loc.T("Resolution"));
            resolution.AddToClassList("dc-field");
            // Reports the selected index into resolutions; changes made with SetValueWithoutNotify
            // do not reach this callback.
            resolution.RegisterValueChangedCallback(e => SetResolution(resolution.index));
            qualityButtons = new[]
            {
                Choice("Low", () => SetQuality(0)),
                Choice("Medium", () => SetQuality(1)),
                Choice("High", () => SetQuality(2))
            };
            sceneButtons = new[]
            {
                Choice("On", () => SetScenes(true)),
                Choice("Off", () => SetScenes(false))
            };
            tipButtons = new[]
            {
                Choice("On", () => SetTips(true)),
                Choice("Off", () => SetTips(false))
            };
            // The range is 0.03–0.4. Without a TableInput the slider starts at the default value
            // and its changes are dropped.
            sensitivity = new Slider(Loc.T("Mouse look"), 0.03f, 0.4f)
            {
                value = input != null ? input.LookSensitivity : TableInput.DefaultLookSensitivity
            };
            sensitivity.AddToClassList("dc-slider");
            sensitivity.AddToClassList("dc-field");
            sensitivity.RegisterValueChangedCallback(e => { if (input != null) input.LookSensitivity = e.newValue; });
            var panel = UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-menu"),
                UiKit.Text("Settings", "dc-h2"),
                UiKit.Text("Language", "dc-small"),
                Row(languageButtons),
                languageHint,
                UiKit.Text("Display", "dc-small"),
                Row(displayButtons),
                resolution,
                UiKit.Text("Graphics quality (Low for weaker PCs)", "dc-small"),
                Row(qualityButtons),
                UiKit.Text("Card scenes at the table and in the street", "dc-small"),
                Row(sceneButtons),
                UiKit.Text("Beginner tips (turning them on shows them again from the start)", "dc-small"),
                Row(tipButtons),
                Volume("Effects", audio != null ? audio.SfxVolume : 0.8f, v => { if (audio != null) audio.SfxVolume = v; }),
                Volume("Music", audio != null ? audio.MusicVolume : 0.6f, v => { if (audio != null) audio.MusicVolume = v; }),
                sensitivity,
                UiKit.Button("Done", Close));
            layer = UiKit.Layer("Settings");
            layer.AddToClassList("dc-dim");
            layer.pickingMode = PickingMode.Position;
            layer.Add(panel);
            root.Add(layer);
            UiKit.Show(layer, false);
        }

        static Button Choice(string text, Action onClick)
        {
            var b = UiKit.Button(text, onClick, "dc-button--small", "dc-choice");
            // Growing every choice lets the buttons of a row share its spare width.
            b.style.flexGrow = 1;
            return b;
        }

        static VisualElement Row(IEnumerable<Button> buttons)
        {
            var row = UiKit.Box("dc-row");
            foreach (var b in buttons) row.Add(b);
            return row;
        }

        static VisualElement Volume(string label, float value, Action<float> onChange)
        {
            var s = new Slider(Loc.T(label), 0f, 1f) { value = value };
            s.AddToClassList("dc-slider");
            s.AddToClassList("dc-field");
            s.RegisterValueChangedCallback(e => onChange(e.newValue));
            return s;
        }

        /// <summary>
        /// Only the active index gets the on class and loses the secondary class; an out-of-range
        /// index leaves every button unmarked.
        /// </summary>
        static void Mark(Button[] buttons, int active)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].EnableInClassList("dc-choice--on", i == active);
                buttons[i].EnableInClassList("dc-button--secondary", i != active);
            }
        }

        public bool IsOpen { get; private set; }

        public void Open(Action closed = null)
        {
            onClose = closed;
            IsOpen = true;
            // Any mode other than Windowed, exclusive fullscreen included, marks the Fullscreen
            // button.
            Mark(displayButtons, Screen.fullScreenMode == FullScreenMode.Windowed ? 1 : 0);
            Mark(qualityButtons, CurrentQuality);
            Mark(sceneButtons, ActionDirector.ScenesEnabled ? 0 : 1);
            Mark(tipButtons, FirstGameTips.Enabled ? 0 : 1);
            Mark(languageButtons, (int)Loc.Current);
            // Reloads the saved sensitivity, keeping the slider's value if none is stored, without
            // firing the change callback.
            sensitivity.SetValueWithoutNotify(PlayerPrefs.GetFloat(TableInput.SensitivityKey, sensitivity.value));
            UiKit.Show(languageHint, false);
            FillResolutions();
            UiKit.Show(layer, true);
        }

        public void Close()
        {
            // Repeated Close calls do nothing after the first, so the callback runs once.
            if (!IsOpen) return;
            IsOpen = false;
            UiKit.Show(layer, false);
            // The callback is read and cleared before it runs, so if it reopens the screen, the
            // new callback set by Open survives.
            var done = onClose;
            onClose = null;
            if (done != null) done();
        }

        void SetDisplay(FullScreenMode mode)
        {
            if (mode == FullScreenMode.Windowed)
            {
                var res = Screen.currentResolution;
                // The window is capped at 1600×900 and leaves a margin of 80 by 120 pixels. For
                // example, a 1366×768 desktop gives 1286×648.
                int w = Mathf.Min(1600, res.width - 80), h = Mathf.Min(900, res.height - 120);
                Screen.SetResolution(w, h, FullScreenMode.Windowed);
            }
            else
            {
                var res = Screen.currentResolution;
                // Fullscreen uses the desktop's current resolution.
                Screen.SetResolution(res.width, res.height, FullScreenMode.FullScreenWindow);
            }
            Mark(displayButtons, mode == FullScreenMode.Windowed ? 1 : 0);
            FillResolutions();
        }

        void FillResolutions()
        {
            resolutions.Clear();
            // Keeps the first entry for each width and height, so refresh-rate duplicates
            // collapse. It drops anything below 1024×600 and sorts by width, then height, largest
            // first.
            resolutions.AddRange(Screen.resolutions.GroupBy(r => (r.width, r.height)).Select(g => g.First())
                .Where(r => r.width >= 1024 && r.height >= 600)
                .OrderByDescending(r => r.width).ThenByDescending(r => r.height));
            resolution.choices = resolutions.Select(r => r.width + " × " + r.height).ToList();
            int current = resolutions.FindIndex(r => r.width == Screen.width && r.height == Screen.height);
            // If the current size is not in the list (for example a 1286×648 window), the field
            // shows it as text even though it is not one of the choices.
            resolution.SetValueWithoutNotify(current >= 0 ? resolution.choices[current] : Screen.width + " × " + Screen.height);
        }

        void SetResolution(int index)
        {
            // Ignores -1 from a dropdown with nothing selected, and any index beyond the current
            // list.
            if (index < 0 || index >= resolutions.Count) return;
            var mode = Screen.fullScreenMode;
            Resolution r = resolutions[index];
            // Keeps the current display mode, so picking a size never switches between windowed
            // and fullscreen.
            Screen.SetResolution(r.width, r.height, mode);
        }

        public const string Quality3Key = "dc.quality3";

        /// <summary>
        /// Clamps the preset to 0–2 and looks up that level name among the project's quality
        /// levels. If the name is missing, it returns the current level, so applying it changes
        /// nothing.
        /// </summary>
        static int LevelOf(int preset)
        {
            return Array.IndexOf(QualitySettings.names, LevelNames[Mathf.Clamp(preset, 0, 2)])
                   is var i && i >= 0 ? i : QualitySettings.GetQualityLevel();
        }

        static int CurrentQuality
        {
            get
            {
                // Reverse mapping: an active quality level whose name is not one of the three
                // counts as preset 2.
                int current = Array.IndexOf(LevelNames, QualitySettings.names[QualitySettings.GetQualityLevel()]);
                return current >= 0 ? current : 2;
            }
        }

        void SetQuality(int preset)
        {
            ApplyQuality(preset);
            // Only the new key is written; QualityKey is left untouched.
            PlayerPrefs.SetInt(Quality3Key, preset);
            Mark(qualityButtons, preset);
        }

        static void ApplyQuality(int preset)
        {
            QualitySettings.SetQualityLevel(LevelOf(preset), true);
        }

        /// <summary>Applies the saved graphics preset once at game start.</summary>
        public static void ApplySaved()
        {
            // Migration runs only while the new key is absent: an old value of 0 becomes Low, and
            // any other value becomes High.
            if (!PlayerPrefs.HasKey(Quality3Key) && PlayerPrefs.HasKey(QualityKey))
                PlayerPrefs.SetInt(Quality3Key, PlayerPrefs.GetInt(QualityKey) == 0 ? 0 : 2);
            if (PlayerPrefs.HasKey(Quality3Key)) ApplyQuality(PlayerPrefs.GetInt(Quality3Key));
        }

        void SetScenes(bool on)
        {
            // Static flag, so every reader of ActionDirector.ScenesEnabled sees the change at
            // once.
            ActionDirector.ScenesEnabled = on;
            Mark(sceneButtons, on ? 0 : 1);
        }

        void SetTips(bool on)
        {
            // Static flag as well; the button marks mirror it here and are refreshed from it again
            // in Open.
            FirstGameTips.Enabled = on;
            Mark(tipButtons, on ? 0 : 1);
        }
    }
}
