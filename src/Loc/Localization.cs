using System;
using System.Globalization;
using UnityEngine;

namespace TopDown.Loc
{
    /// <summary>
    /// Supported UI languages.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// These values are stored in PlayerPrefs and also index each key's translation array, with
        /// English as column 0. Renumbering them changes saved preferences and table columns.
        /// </summary>
        English = 0,
        Spanish = 1,
        Russian = 2,
    }

    /// <summary>
    /// Minimal runtime localization store for the game's UI strings.
    ///   - Static + main-thread only.
    ///   - No MonoBehaviour: the table is const data, all state is transient static fields.
    ///   - Any key missing a translation falls back to English.
    ///   - Persists the player's chosen language in PlayerPrefs, so the preference survives
    ///     scene restarts and app restarts.
    /// </summary>
    public static class Localization
    {
        private const string PrefsKey = "loc.language";

        /// <summary>All language options surfaced to the player, in cycle order.</summary>
        public static readonly Language[] Available = new Language[]
        {
            Language.English,
            Language.Spanish,
            Language.Russian,
        };

        private static Language current;
        private static bool initialized;

        /// <summary>Fires whenever the active language changes, after it has been persisted.</summary>
        public static event Action LanguageChanged;

        /// <summary>The active UI language. Loads once from PlayerPrefs on first access.</summary>
        public static Language Current
        {
            get
            {
                EnsureInitialized();
                return current;
            }
        }

        /// <summary>Sets the active language, persists it, and announces the change.</summary>
        public static void SetLanguage(Language language)
        {
            EnsureInitialized();
            // Choosing the language already active neither saves nor raises LanguageChanged.
            if (current == language)
            {
                return;
            }
            current = language;
            // The choice is persisted before the event, so listeners reading Current see the saved
            // value.
            PlayerPrefs.SetInt(PrefsKey, (int)language);
            PlayerPrefs.Save();
            LanguageChanged?.Invoke();
        }

        /// <summary>Advances to the next language in <see cref="Available"/>.</summary>
        public static void CycleLanguage()
        {
            EnsureInitialized();
            // If current is not in Available, IndexOf gives -1 and the cycle restarts at index 0.
            // From Russian (2), (2 + 1) % 3 = 0 gives English.
            int index = Array.IndexOf(Available, current);
            index = (index + 1) % Available.Length;
            SetLanguage(Available[index]);
        }

        /// <summary>True when the key exists in the translation table.</summary>
        public static bool Has(string key)
        {
            return !string.IsNullOrEmpty(key) && LocalizationStrings.Table.ContainsKey(key);
        }

        /// <summary>Returns the translation for <paramref name="key"/> in the active language,
        /// falling back to English, then to the raw key text.</summary>
        public static string Get(string key)
        {
            EnsureInitialized();
            if (!string.IsNullOrEmpty(key) && LocalizationStrings.Table.TryGetValue(key, out string[] perLanguage) && perLanguage != null)
            {
                // The enum value doubles as the column index into the per-language array.
                int index = (int)current;
                // Arrays shorter than the language index, and empty entries, fall through to the
                // English column.
                if (index >= 0 && index < perLanguage.Length && !string.IsNullOrEmpty(perLanguage[index]))
                {
                    return perLanguage[index];
                }
                // Missing locale for an existing key: English fills it.
                if (perLanguage.Length > 0 && !string.IsNullOrEmpty(perLanguage[0]))
                {
                    return perLanguage[0];
                }
            }
            // Missing key entirely: show the key string itself.
            return key;
        }

        /// <summary>String.Format over the active translation. Falls back to the raw
        /// translation if the arguments don't fit the format.</summary>
        public static string Format(string key, params object[] args)
        {
            string translation = Get(key);
            if (args == null || args.Length == 0)
            {
                return translation;
            }
            try
            {
                // InvariantCulture keeps number formatting in arguments the same on every device
                // locale.
                return string.Format(CultureInfo.InvariantCulture, translation, args);
            }
            catch (FormatException)
            {
                return translation;
            }
        }

        /// <summary>ASCII-only name of a language.</summary>
        public static string DisplayName(Language language)
        {
            switch (language)
            {
                case Language.English: return "English";
                case Language.Spanish: return "Espanol";
                case Language.Russian: return "Russkiy";
                default: return language.ToString();
            }
        }

        /// <summary>Native-script self-name of a language.</summary>
        public static string NativeName(Language language)
        {
            switch (language)
            {
                case Language.English: return "English";
                case Language.Spanish: return "Español";
                case Language.Russian: return "Русский";
                default: return language.ToString();
            }
        }

        private static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }
            // The flag is set before the read, and the class is main-thread only.
            initialized = true;
            current = PlayerPrefs.HasKey(PrefsKey)
                ? ClampLanguage(PlayerPrefs.GetInt(PrefsKey))
                : Language.English;
        }

        private static Language ClampLanguage(int raw)
        {
            // Any stored int that is not a known language maps to English.
            switch (raw)
            {
                case (int)Language.Spanish: return Language.Spanish;
                case (int)Language.Russian: return Language.Russian;
                default: return Language.English;
            }
        }
    }
}
