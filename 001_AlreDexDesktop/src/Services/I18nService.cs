/*
 * Loads translation JSON files for a fixed set of languages into shared static memory and resolves
 * dotted keys against them, falling back through other languages. The static constructor loads
 * every dictionary before first use. SetLanguage reloads from disk, switches the language and
 * notifies subscribers. T resolves keys through ResolveKey and fills named placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AlreDex.Desktop.Services
{
    public static class I18nService
    {
        public static string CurrentLanguage { get; private set; } = "en";

        /// <summary>
        /// Case-insensitive by language code, so "DE" finds the "de" entry; reloads overwrite
        /// entries but never remove them.
        /// </summary>
        private static readonly Dictionary<string, JsonElement> _dictionaries = new(StringComparer.OrdinalIgnoreCase);
        public static readonly string[] SupportedLanguages;

        public static event Action? LanguageChanged;

        static I18nService()
        {
            // Must be assigned before LoadAllDictionaries runs, because that method iterates this
            // array.
            SupportedLanguages = new string[] { "tr", "en", "de", "fr", "es" };
            LoadAllDictionaries();
        }

        public static void LoadAllDictionaries()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string localI18n = Path.Combine(baseDir, "i18n");
            string devI18n = Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\..\public\backend\i18n"));
            string fallbackDevI18n = @"C:\laragon\www\DRATEBEX-SCOREBOARD\public\backend\i18n";

            string[] baseDirs = new string[] { localI18n, devI18n, fallbackDevI18n };

            foreach (string lang in SupportedLanguages)
            {
                foreach (string path in baseDirs)
                {
                    string filePath = Path.Combine(path, $"{lang}.json");
                    if (File.Exists(filePath))
                    {
                        // A read or parse failure is swallowed and the next directory is tried; if
                        // none works, a dictionary from an earlier load stays.
                        try
                        {
                            string json = File.ReadAllText(filePath);
                            using JsonDocument doc = JsonDocument.Parse(json);
                            // Clone detaches the element from the JsonDocument disposed at the end
                            // of this block, which would otherwise leave it unusable.
                            _dictionaries[lang] = doc.RootElement.Clone();
                            break; // Loaded, move to next language
                        }
                        catch { }
                    }
                }
            }
        }

        public static void SetLanguage(string langCode)
        {
            if (string.IsNullOrWhiteSpace(langCode))
            {
                return;
            }

            langCode = langCode.Trim().ToLowerInvariant();
            LoadAllDictionaries();
            // Set before raising the event so that handlers calling T already see the new
            // language.
            CurrentLanguage = langCode;
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// For example, with "de" current and "menu.open" present only in Turkish, the Turkish text
        /// is returned; absent everywhere, "menu.open" itself comes back, and parameters {"n":"3"}
        /// turn "{n} items" into "3 items".
        /// </summary>
        public static string T(string dotKey, Dictionary<string, string>? parameters = null)
        {
            // 1. Try current language
            string? value = ResolveKey(CurrentLanguage, dotKey);

            // 2. Fallback to English
            value ??= ResolveKey("en", dotKey);

            // 3. Fallback to Turkish
            value ??= ResolveKey("tr", dotKey);

            // 4. Fallback to key string itself
            value ??= dotKey;

            // Apply parameters
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> param in parameters)
                {
                    value = value.Replace("{" + param.Key + "}", param.Value);
                }
            }

            return value;
        }

        private static string? ResolveKey(string lang, string dotKey)
        {
            if (!_dictionaries.TryGetValue(lang, out var root))
            {
                return null;
            }

            string[] parts = dotKey.Split('.');
            JsonElement current = root;

            foreach (string part in parts)
            {
                if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(part, out var next))
                {
                    current = next;
                }
                else
                {
                    return null;
                }
            }

            // A non-string leaf yields its raw JSON text, such as "5" for a number.
            return current.ValueKind == JsonValueKind.String ? current.GetString() : current.ToString();
        }
    }
}
