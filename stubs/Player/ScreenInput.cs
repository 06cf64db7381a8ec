// Stand-in for the screen, mouse and keyboard a person would use (not a real display): each line typed
// on standard input is one action on the UI Toolkit screens, applied at the start of a frame.
//   click TEXT       click the visible element showing TEXT (the topmost one; TEXT #N: the N-th shown)
//                    where a pointer would: what the screen shows on top there gets the click, so a
//                    covered element is reported ("TEXT" is covered) and nothing is clicked
//   key NAME         press a key for one frame (escape, space, enter, tab, f1, a, r, 1 …)
//   point X Y        move the mouse to screen pixel X Y (origin bottom left)
//   tap X Y          point there and click the left button for one frame (a seat, a card on the table)
//   scroll X Y N     turn the mouse wheel N lines (down; up when negative) over the list at X Y
//   set LABEL=VALUE  change a visible field (text field, slider, toggle, dropdown) by its label
//                    or by the text line above it
//   steam accept     accept the newest Steam invite this copy received (the overlay's part)
//   steam join       click "Join game" on a Steam friend whose rich presence offers one
//   screen           print what is shown: texts, field values, (disabled), marked choices (on), and
//                    each one's place in the pixels tap takes (@ X,Y)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace QuaviVex.Player
{
    public static class ScreenInput
    {
        const float Line = 22f;       // a line of text on the stand-in panel, in pixels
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
                    "click" => Click(root, arg) || Find(root, arg) != null,     // a covered one was reported
                    "key" => (held = Key(arg)) != null,
                    "point" => Point(arg),
                    "tap" => Point(arg) && (held = Mouse.current.leftButton) != null,
                    "scroll" => Scroll(root, arg),
                    "set" => arg.Contains('=') && Set(root, arg[..arg.IndexOf('=')], arg[(arg.IndexOf('=') + 1)..]),
                    "steam" => arg == "accept" ? SteamFriends.StandInAcceptInvite() : arg == "join" && SteamFriends.StandInJoinFriend(),
                    "screen" => Print(root),
                    _ => false,
                };
                held?.StandInPress();
                if (!ok) Console.WriteLine($"[screen] nothing to do for \"{line}\"");
            }
        }

        /// <summary>Every element shown on screen, in drawing order (the last is on top).</summary>
        public static IEnumerable<VisualElement> Visible(VisualElement root) => Shown(root, false, float.MinValue, float.MaxValue);

        // Pop-ups the project's stylesheet (not in the repo) shows only while their "--on" class is set.
        static readonly string[] PopUps = { "dc-achtoast", "dc-levelup", "dc-whisper" };

        // A list (ScrollView) shows only what is scrolled into its view.
        static IEnumerable<VisualElement> Shown(VisualElement e, bool hiddenAbove, float top, float bottom)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.opacity <= 0f
                || PopUps.Any(c => e.ClassListContains(c) && !e.ClassListContains(c + "--on"))) yield break;
            var visibility = e.style.visibility;
            bool hidden = visibility.keyword == StyleKeyword.Undefined ? visibility.value == Visibility.Hidden : hiddenAbove;
            Rect r = e.worldBound;
            if (!hidden && r.yMax > top && r.y < bottom) yield return e;
            if (e is ScrollView) (top, bottom) = (Math.Max(top, r.y), Math.Min(bottom, r.yMax));
            foreach (var child in e.Children())
                foreach (var c in Shown(child, hidden, top, bottom)) yield return c;
        }

        /// <summary>The topmost shown element whose text or label is <paramref name="text"/>; "TEXT #N" is the N-th of them.</summary>
        public static VisualElement Find(VisualElement root, string text)
        {
            var all = Visible(root).Where(e => TextOf(e) == text).ToList();
            var nth = Regex.Match(text, @"^(.*) #(\d+)$");
            if (all.Count > 0 || !nth.Success) return all.LastOrDefault();
            all = Visible(root).Where(e => TextOf(e) == nth.Groups[1].Value).ToList();
            int n = int.Parse(nth.Groups[2].Value, CultureInfo.InvariantCulture);
            return n >= 1 && n <= all.Count ? all[n - 1] : null;
        }

        static string TextOf(VisualElement e) => e is TextElement t ? t.text : e is Foldout f ? f.text : null;

        /// <summary>Clicks what the screen shows at the element's place; false when there is no such element or it is covered.</summary>
        public static bool Click(VisualElement root, string text)
        {
            var e = Find(root, text);
            if (e == null) return false;
            var hit = Reach(root, e);
            if (hit == null) Console.WriteLine($"[screen] \"{text}\" is covered");
            hit?.StandInClick();
            return hit != null;
        }

        /// <summary>What the panel picks at the element's place (its first line), when that is the element, part of it or its holder.</summary>
        static VisualElement Reach(VisualElement root, VisualElement e)
        {
            var hit = root.panel.Pick(Place(e));
            for (var a = hit; a != null; a = a.parent) if (a == e) return hit;
            for (var a = e; a != null; a = a.parent) if (a == hit) return hit;
            return null;
        }

        // The middle of an element's first line, in panel pixels.
        static Vector2 Place(VisualElement e)
        {
            Rect r = e.worldBound;
            return new Vector2(r.x + r.width / 2f, r.y + Math.Min(r.height, Line) / 2f);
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

        /// <summary>Turns the mouse wheel over the list at a screen pixel: "X Y LINES".</summary>
        public static bool Scroll(VisualElement root, string arg)
        {
            int k = arg.LastIndexOf(' ');
            if (k < 0 || !int.TryParse(arg[(k + 1)..], out int lines) || !Point(arg[..k])) return false;
            Vector2 at = Mouse.current.position.ReadValue();
            for (var e = root.panel.Pick(new Vector2(at.x, Screen.height - at.y)); e != null; e = e.parent)
            {
                if (e is not ScrollView list) continue;
                var first = list.Children().FirstOrDefault();
                float scrolled = first == null ? 0f : list.worldBound.y - first.worldBound.y;
                list.scrollOffset = new Vector2(0f, Math.Max(0f, scrolled + lines * Line));
                return true;
            }
            return false;
        }

        static bool Print(VisualElement root)
        {
            foreach (var e in Visible(root))
            {
                string text = TextOf(e) ?? LabelOf(e), value = ValueOf(e);
                if (value != null) text = (text + " = " + value).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (e is not Label && !e.enabledInHierarchy) text += " (disabled)";
                if (e.GetClasses().Any(c => c.EndsWith("--on") && !PopUps.Contains(c[..^4]))) text += " (on)";
                Vector2 at = Place(e);
                Console.WriteLine($"[screen] {e.GetType().Name}: {text} @ {Mathf.RoundToInt(at.x)},{Mathf.RoundToInt(Screen.height - at.y)}");
            }
            return true;
        }

        static string ValueOf(VisualElement e) => e switch
        {
            TextField t => t.value, Slider s => s.value.ToString("0.##", CultureInfo.InvariantCulture), SliderInt s => s.value.ToString(CultureInfo.InvariantCulture),
            Toggle t => t.value ? "on" : "off", DropdownField d => d.value, _ => null,
        };
    }
}
