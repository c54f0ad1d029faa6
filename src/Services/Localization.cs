using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// One supported language. Code is the culture name ("en-US", "ja-JP"),
    /// DisplayName is what is shown in the settings list, ShortCode the one
    /// translation files are named by ("jp", not "ja-JP").
    /// </summary>
    public class LanguageOption
    {
        public LanguageOption(string code, string displayName, string shortCode)
        {
            Code = code;
            DisplayName = displayName;
            ShortCode = shortCode;
        }

        public string Code { get; }
        public string DisplayName { get; }
        public string ShortCode { get; }

        /// <summary>ShortCode upper-cased ("EN", "JP").</summary>
        public string CodeUpper => ShortCode.ToUpperInvariant();

        public override string ToString() => DisplayName;
    }

    public static class LocalizationService
    {
        /// <summary>
        /// Short file code, culture name and display name of every language
        /// the app knows.
        /// </summary>
        static readonly (string Short, string Culture, string Name)[] KnownLanguages =
        {
            ("en", "en-US", "English"),
            ("pl", "pl-PL", "Polski"),
            ("pt", "pt-BR", "Português"),
            ("es", "es-ES", "Español"),
            ("it", "it-IT", "Italiano"),
            ("jp", "ja-JP", "日本語"),
            ("fr", "fr-FR", "Français"),
            ("ru", "ru-RU", "Русский"),
            ("de", "de-DE", "Deutsch"),
            ("ko", "ko-KR", "한국어"),
            ("cn", "zh-CN", "中文(简体)"),
            ("cz", "cs-CZ", "Čeština"),
            ("ua", "uk-UA", "Українська"),
            ("nl", "nl-NL", "Nederlands"),
            ("hu", "hu-HU", "Magyar"),
            ("tr", "tr-TR", "Türkçe"),
        };

        /// <summary>
        /// Only the languages with a translation on disk or embedded in the
        /// app are offered; English is always kept.
        /// </summary>
        public static IReadOnlyList<LanguageOption> Languages { get; } = BuildLanguageList();

        /// <summary>The Languages folder next to the exe.</summary>
        public static string LanguagesDirectory =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");

        static readonly Uri EnglishSource = new Uri(
            "pack://application:,,,/Resources/Strings/Strings.en.xaml");

        /// <summary>Culture name of the currently applied translation ("en-US", "ja-JP"…).</summary>
        public static string CurrentCode { get; private set; } = "en-US";

        /// <summary>
        /// The current language's culture.
        /// </summary>
        public static CultureInfo CurrentCulture
        {
            get
            {
                try { return CultureInfo.GetCultureInfo(CurrentCode); }
                catch { return CultureInfo.InvariantCulture; }
            }
        }

        /// <summary>
        /// A long date in the current language, without the day name.
        /// </summary>
        public static string LongDate(DateTime value)
        {
            var culture = CurrentCulture;
            try
            {
                string pattern = Regex.Replace(
                    culture.DateTimeFormat.LongDatePattern,
                    @"(,\s*)?dddd(\s*,)?", string.Empty).Trim();
                return value.ToString(pattern, culture);
            }
            catch (Exception) { return value.ToString("D", culture); }
        }

        /// <summary>Time of day in the current language, for the same reason as LongDate.</summary>
        public static string LongTime(DateTime value) =>
            value.ToString("T", CurrentCulture);

        /// <summary>
        /// Raised after every resource swap, so components that hold their own
        /// pieces of text can rebuild them — a plain DynamicResource binding
        /// doesn't reach code-built text.
        /// </summary>
        public static event Action LanguageChanged;

        static IReadOnlyList<LanguageOption> BuildLanguageList()
        {
            var result = new List<LanguageOption>();
            foreach (var (shortCode, culture, name) in KnownLanguages)
            {
                // English ships built into the app, so it's always offered.
                // Everything else has to actually be there before it goes in the list.
                if (shortCode != "en" && !HasTranslation(shortCode)) continue;
                result.Add(new LanguageOption(culture, name, shortCode));
            }
            return result;
        }

        static bool HasTranslation(string shortCode)
        {
            return File.Exists(Path.Combine(LanguagesDirectory, shortCode + ".yml")) ||
                FindEmbeddedName(shortCode) != null;
        }

        /// <summary>
        /// Manifest resource name of an embedded translation, matched on its
        /// ending without regard to case. Null when there is none.
        /// </summary>
        static string FindEmbeddedName(string shortCode)
        {
            string ending = ".Languages." + shortCode + ".yml";
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                if (name.EndsWith(ending, StringComparison.OrdinalIgnoreCase)) return name;
            return null;
        }

        /// <summary>Short code for a culture the UI may report, "en-US" → "en".</summary>
        public static string ShortCodeFor(string cultureCode)
        {
            foreach (var (shortCode, culture, _) in KnownLanguages)
                if (culture == cultureCode) return shortCode;
            return (cultureCode ?? "en").Split('-')[0].ToLowerInvariant();
        }

        static ResourceDictionary _activeDictionary;

        /// <summary>
        /// Swaps the translation. English is the one baked into the app (the
        /// .xaml string table); other languages are YAML files, read from the
        /// Languages folder next to the exe or from the copy embedded in the
        /// app. Unknown code falls back to English.
        /// </summary>
        public static void Apply(string languageCode)
        {
            var language = Languages.FirstOrDefault(l => l.Code == languageCode) ?? Languages[0];
            string shortCode = KnownLanguages
                .First(k => k.Culture == language.Code).Short;

            var newDictionary = new ResourceDictionary();
            // English first, underneath: a partial translation must show
            // English for whatever it doesn't cover rather than an empty key.
            newDictionary.MergedDictionaries.Add(
                new ResourceDictionary { Source = EnglishSource });

            if (shortCode != "en")
            {
                ResourceDictionary translation = TryLoadLanguageFile(shortCode);
                if (translation != null)
                    newDictionary.MergedDictionaries.Add(translation);
                // No translation found: the English underneath shows through.
            }

            var merged = Application.Current.Resources.MergedDictionaries;
            // Replace only the dictionary added last time.
            if (_activeDictionary != null)
            {
                int existingIndex = merged.IndexOf(_activeDictionary);
                if (existingIndex >= 0) merged[existingIndex] = newDictionary;
                else merged.Add(newDictionary);
            }
            else
            {
                merged.Add(newDictionary);
            }
            _activeDictionary = newDictionary;

            CurrentCode = language.Code;

            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Loads Languages/&lt;code&gt;.yml first (a plain file on disk wins over
        /// anything baked into the app), then falls back to the same file
        /// embedded as a resource, then nothing at all.
        /// </summary>
        static ResourceDictionary TryLoadLanguageFile(string shortCode)
        {
            string filePath = Path.Combine(LanguagesDirectory, shortCode + ".yml");

            try
            {
                if (File.Exists(filePath))
                {
                    Logger.Info("Translation taken from disk instead of the app: " + filePath);
                    return ParseYaml(File.ReadAllLines(filePath, Encoding.UTF8));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load language file: " + filePath, ex);
            }

            string embeddedName = FindEmbeddedName(shortCode);
            if (embeddedName == null) return null;

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedName))
                {
                    if (stream == null) return null;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return ParseYaml(ReadLines(reader));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load the embedded translation: " + embeddedName, ex);
                return null;
            }
        }

        static IEnumerable<string> ReadLines(StreamReader reader)
        {
            var lines = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null) lines.Add(line);
            return lines;
        }

        /// <summary>
        /// The .yml is just "key: value" per line — no indentation, nesting
        /// or block scalars to parse, so this stays string-splitting rather
        /// than pulling in a YAML library. Lines it can't read are skipped;
        /// an empty file just yields an empty dictionary.
        /// </summary>
        static ResourceDictionary ParseYaml(IEnumerable<string> lines)
        {
            var dict = new ResourceDictionary();
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (line.TrimStart().StartsWith("#")) continue;

                int colon = line.IndexOf(':');
                if (colon <= 0) continue;

                string key = line.Substring(0, colon).Trim();
                if (key.Length == 0) continue;

                string raw = line.Substring(colon + 1);
                if (raw.StartsWith(" ")) raw = raw.Substring(1);

                raw = raw.Replace("\\n", "\n");

                dict[key] = raw;
            }
            return dict;
        }
    }
}
