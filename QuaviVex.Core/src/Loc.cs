/*
 * Translates the game's English strings through a dictionary keyed by the English text and loaded
 * from a line-based locale format. Set or SetTable replaces the whole table, clears the record of
 * missing keys and raises Changed. T looks a string up, F formats a translated template, and
 * Pack/Unpack carry a template with its arguments as one string, so the receiver can render it in
 * its own language. In English mode the table is empty and T returns every key unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuaviVex.Core
{
    // English text is the key; other languages come from locale tables read by Parse.
    public static class Loc
    {
        /// <summary>
        /// Set calls this to get raw locale text. If no loader is assigned, Parse receives null and
        /// yields an empty table, so every lookup falls back to English.
        /// </summary>
        public static Func<Language, string> Loader;
        public static event Action Changed;
        // Collects untranslated English while set.
        public static bool TrackMissing;
        /// <summary>
        /// Set and SetTable replace this dictionary as a whole; nothing edits its entries
        /// afterwards.
        /// </summary>
        static Dictionary<string, string> table = new Dictionary<string, string>();
        static readonly HashSet<string> missing = new HashSet<string>();
        public static IReadOnlyCollection<string> Missing { get { return missing; } }
        public static Language Current { get; private set; } = Language.English;
        public static IReadOnlyList<Language> All { get; } = (Language[])Enum.GetValues(typeof(Language));

        /// <summary>
        /// Every language other than Czech maps to "en".
        /// </summary>
        public static string Code(Language l) { return l == Language.Czech ? "cs" : "en"; }
        public static string NativeName(Language l) { return l == Language.Czech ? "Čeština" : "English"; }

        public static void Set(Language language)
        {
            Current = language;
            // The table is swapped in before Changed fires, so handlers already read the new
            // language.
            table = language == Language.English ? new Dictionary<string, string>()
                : Parse(Loader?.Invoke(language));
            // Missing keys recorded for the previous language no longer apply, so the set is
            // emptied.
            missing.Clear();
            Changed?.Invoke();
        }

        // Installs a language from locale text supplied by the caller.
        public static void SetTable(Language language, string text)
        {
            Current = language;
            table = language == Language.English ? new Dictionary<string, string>() : Parse(text);
            missing.Clear();
            Changed?.Invoke();
        }

        // Returns the game's own words. Fallback is the English key itself, so a missing row is
        // visible but still readable.
        public static string T(string english, bool track = true)
        {
            if (string.IsNullOrEmpty(english) || Current == Language.English) return english;
            string translated;
            if (table.TryGetValue(english, out translated)) return translated;
            // Unpack passes track false for its arguments, which may be names or numbers rather
            // than keys, so they do not flood Missing.
            if (track && TrackMissing) missing.Add(english);
            return english;
        }

        // English format (the locale key), culture-invariant placeholders {0}, {1}.
        public static string F(string englishFormat, params object[] args)
        {
            // Placeholders are filled with invariant culture, so numbers look the same in every
            // language. string.Format throws FormatException when the translated template uses an
            // index beyond args.
            return string.Format(CultureInfo.InvariantCulture, T(englishFormat), args);
        }

        // --- In-line translation: keys travel as "template\x1fpart\x1fpart" ---
        const char PackSeparator = '\u001f';
        /// <summary>
        /// Example: Pack("{0} hits {1}", 2, 5) yields the template, the separator, "2", the
        /// separator and "5". Each argument is turned into text with invariant culture.
        /// </summary>
        public static string Pack(string englishFormat, params object[] args)
        {
            StringBuilder sb = new StringBuilder(englishFormat);
            foreach (object a in args)
                sb.Append(PackSeparator).Append(Convert.ToString(a, CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string Unpack(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            // A message without a separator is a plain key: it is translated without being
            // recorded as missing.
            if (message.IndexOf(PackSeparator) < 0) return T(message, false);
            string[] parts = message.Split(PackSeparator);
            object[] args = new object[parts.Length - 1];
            // Each argument is translated as well, so packed words that are themselves keys appear
            // localized; anything else passes through unchanged.
            for (int i = 1; i < parts.Length; i++) args[i - 1] = T(parts[i], false);
            try
            {
                return string.Format(CultureInfo.InvariantCulture, T(parts[0]), args);
            }
            catch (FormatException)
            {
                // A mistranslated format cannot take the packed arguments: render the data anyway.
                return string.Format(CultureInfo.InvariantCulture, parts[0], args);
            }
        }

        public static bool Has(string english)
        {
            // Because && binds tighter than ||, this is true in English mode and otherwise only
            // when the table holds the key.
            return Current == Language.English || english != null && table.ContainsKey(english);
        }

        /// <summary>
        /// Each "en:" line sets a pending key, and the next line whose field is anything other than
        /// en and whose value is non-empty becomes that key's translation and clears the pending
        /// key. Example: "en: Bang" then "cs: Bum" yields Bang→Bum. Lines that are blank, start
        /// with #, or have no colon or a colon in first position are skipped. A repeated English
        /// key overwrites its earlier entry.
        /// </summary>
        public static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text)) return result;
            string pendingEn = null;
            foreach (string raw in text.Split('\n'))
            {
                // Trimming the trailing '\r' handles CRLF files, and trimming leading whitespace
                // allows indented rows.
                string line = raw.TrimEnd('\r').TrimStart();
                if (line.Length == 0 || line[0] == '#') continue;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string field = line.Substring(0, colon).Trim();
                // Only spaces right after the colon are dropped; trailing spaces stay part of the
                // value.
                string value = Unescape(line.Substring(colon + 1).TrimStart(' '));
                if (field == "en") pendingEn = value;
                else if (pendingEn != null && value.Length > 0) { result[pendingEn] = value; pendingEn = null; }
            }
            return result;
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Only \n and \\ are recognized. Any other backslash, including a lone one at the
                // end, is copied literally.
                if (s[i] == '\\' && i + 1 < s.Length) { char n = s[i + 1]; if (n == 'n') { sb.Append('\n'); i++; continue; } if (n == '\\') { sb.Append('\\'); i++; continue; } }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
