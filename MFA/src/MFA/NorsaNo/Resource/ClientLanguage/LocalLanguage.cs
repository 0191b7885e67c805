using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using MFA.Utilities;

namespace MFA.NorsaNo.Resource.ClientLanguage
{
    /// <summary>
    /// The texts the sign-in shows, per language: one file "{language}.txt" of "key=text" lines in
    /// the folder the setting "LanguageFolder" names (default App_Data/Language).
    /// </summary>
    public static class LocalLanguage
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> _texts = new ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The text for the key in the language (e.g. "de-CH"), else in its neutral language
        /// ("de"), else the given default.
        /// </summary>
        public static string GetText(string language, string key, string defaultText)
        {
            language = language ?? "";
            string text;
            if (Texts(language).TryGetValue(key, out text) || (language.Contains("-") && Texts(language.Substring(0, language.IndexOf('-'))).TryGetValue(key, out text)))
                return text;
            return defaultText;
        }

        private static Dictionary<string, string> Texts(string language)
        {
            return _texts.GetOrAdd(language.ToLowerInvariant(), name =>
            {
                var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var folder = Tools.ReadAppSettings("LanguageFolder", "App_Data/Language");
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, name + ".txt");
                if (name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(file))
                {
                    foreach (var line in File.ReadAllLines(file))
                    {
                        var separator = line.IndexOf('=');
                        if (separator > 0 && !line.StartsWith("#"))
                            texts[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
                return texts;
            });
        }
    }
}
