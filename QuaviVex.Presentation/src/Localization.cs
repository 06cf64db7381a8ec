using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>Installs the strings once at startup and owns the saved choice.</summary>
    public static class Localization
    {
        /// <summary>PlayerPrefs key holding the saved language.</summary>
        public const string LanguageKey = "dc.language";

        /// <summary>
        /// First run defaults to ENGLISH; a saved choice always wins.
        /// </summary>
        public const bool FollowSystemLanguage = false;

        /// <summary>
        /// Guards Init so the loader and language are installed only once.
        /// </summary>
        private static bool ready;

        /// <summary>Idempotent — safe to call from every menu's Start.</summary>
        public static void Init()
        {
            if (ready)
            {
                return;
            }

            ready = true;

            // Strings live as text assets so a new language is a file, not a rebuild.
            Loc.Loader = lang =>
            {
                // The file is named by the language code. A missing asset gives null.
                TextAsset asset = Resources.Load<TextAsset>("Localization/" + Loc.Code(lang));
                return asset != null ? asset.text : null;
            };

            // Only track missing keys in editor and development builds.
            Loc.TrackMissing = Application.isEditor || Debug.isDebugBuild;

            // Applies the saved choice on first run too, where it is English.
            Loc.Set(Saved);
        }

        /// <summary>The saved language, English when none is saved.</summary>
        public static Language Saved
        {
            get
            {
                if (PlayerPrefs.HasKey(LanguageKey))
                {
                    int i = PlayerPrefs.GetInt(LanguageKey);
                    // A saved value outside the known languages falls back to English.
                    if (i < 0 || i >= Loc.All.Count) return Language.English;
                    return (Language)i;
                }

                return Language.English;
            }
        }

        public static void Choose(Language language)
        {
            PlayerPrefs.SetInt(LanguageKey, (int)language);
            // Written now rather than left for PlayerPrefs to flush on a normal quit.
            PlayerPrefs.Save();

            // Strings are reloaded only when the language actually changes.
            if (language != Loc.Current)
                Loc.Set(language);
        }
    }
}
