// Stand-in for the screen, mouse and keyboard a person would use (not a real display): each line typed
// on standard input is one action on the UI Toolkit screens, applied at the start of a frame.
//   click TEXT       click the visible element showing TEXT (the topmost one)
//   key NAME         press a key for one frame (escape, space, enter, tab, f1, a, r, 1 …)
//   point X Y        move the mouse to screen pixel X Y (origin bottom left)
//   tap X Y          point there and click the left button for one frame (a seat, a card on the table)
//   set LABEL=VALUE  change a visible field (text field, slider, toggle, dropdown) by its label
//                    or by the text line above it
//   screen           print the visible texts
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace QuaviVex.Player
{
    public static class ScreenInput
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static ButtonControl held;

        /// <summary>Reads standard input on a background thread.</summary>
        public static void Listen()
        {
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Enqueue(l); }) { IsBackground = true }.Start();
        }

        /// <summary>Applies the actions typed since the last frame.</summary>
        public static void Apply(VisualElement root)
        {
            held?.StandInRelease();
            held = null;
            while (lines.TryDequeue(out var line))
            {
                var parts = line.Trim().Split(' ', 2);
                string arg = parts.Length > 1 ? parts[1] : "";
                bool ok = parts[0] switch
                {
                    "click" => Click(root, arg),
                    "key" => (held = Key(arg)) != null,
                    "point" => Point(arg),
                    "tap" => Point(arg) && (held = Mouse.current.leftButton) != null,
                    "set" => arg.Contains('=') && Set(root, arg[..arg.IndexOf('=')], arg[(arg.IndexOf('=') + 1)..]),
                    "screen" => Print(root),
                    _ => false,
                };
                held?.StandInPress();
                if (!ok) Console.WriteLine($"[screen] nothing to do for \"{line}\"");
            }
        }

        /// <summary>Every element shown on screen, in drawing order (the last is on top).</summary>
        public static IEnumerable<VisualElement> Visible(VisualElement root)
        {
            if (root.resolvedStyle.display == DisplayStyle.None) yield break;
            yield return root;
            foreach (var child in root.Children())
                foreach (var e in Visible(child)) yield return e;
        }

        /// <summary>The topmost shown element whose text or label is <paramref name="text"/>.</summary>
        public static VisualElement Find(VisualElement root, string text) =>
            Visible(root).LastOrDefault(e => (e is TextElement t && t.text == text) || (e is Foldout f && f.text == text));

        public static bool Click(VisualElement root, string text)
        {
            var e = Find(root, text);
            if (e is Foldout f) f.value = !f.value;   // its header opens and closes it
            else e?.StandInClick();
            return e != null;
        }

        public static bool Set(VisualElement root, string label, string value)
        {
            // A field carries its label, or comes after a text line showing it.
            var field = Visible(root).LastOrDefault(e => LabelOf(e) == label)
                ?? Visible(root).SkipWhile(e => !(e is Label l && l.text == label)).FirstOrDefault(e => e is TextField or Slider or SliderInt or Toggle or DropdownField);
            switch (field)
            {
                case TextField t: t.value = value; return true;
                case Slider s: s.value = float.Parse(value, CultureInfo.InvariantCulture); return true;
                case SliderInt s: s.value = int.Parse(value, CultureInfo.InvariantCulture); return true;
                case Toggle t: t.value = value == "true" || value == "on"; return true;
                case DropdownField d: d.value = value; return true;
                default: return false;
            }
        }

        static string LabelOf(VisualElement e) => e switch
        {
            TextField t => t.label, Slider s => s.label, SliderInt s => s.label, Toggle t => t.label, DropdownField d => d.label, _ => null,
        };

        /// <summary>A key of the keyboard by its name, e.g. "escape", "space", "r" or "1".</summary>
        public static KeyControl Key(string name)
        {
            string property = name.Length == 1 && char.IsDigit(name[0]) ? $"digit{name}Key" : $"{name}Key";
            return typeof(Keyboard).GetProperty(property)?.GetValue(Keyboard.current) as KeyControl;
        }

        static bool Point(string xy)
        {
            var p = xy.Split(' ');
            if (p.Length != 2 || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            Mouse.current.StandInMoveTo(new Vector2(x, y));
            return true;
        }

        static bool Print(VisualElement root)
        {
            foreach (var e in Visible(root))
            {
                string text = e is TextElement t ? t.text : LabelOf(e);
                if (!string.IsNullOrWhiteSpace(text)) Console.WriteLine($"[screen] {e.GetType().Name}: {text}");
            }
            return true;
        }
    }
}
