// Stand-in for the game's keyed translations (Verse.LanguageDatabase, Verse.Translator), written for this project:
// reads <LanguageData> XML files from a mod folder and formats the values with string.Format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Verse
{
    public static class LanguageDatabase
    {
        private static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static void LoadKeyedFrom(string folder)
        {
            string directory = Path.Combine(folder, "Languages", "English", "Keyed");
            foreach ((XmlElement root, string _) in DirectXmlLoader.RootsIn(directory, "LanguageData", "LanguageDatabase"))
            {
                foreach (XmlNode child in root.ChildNodes)
                {
                    if (child is XmlElement entry)
                    {
                        keyed[entry.Name] = entry.InnerText;
                    }
                }
            }
        }

        internal static bool TryGetKeyed(string key, out string value)
        {
            if (key == null)
            {
                value = null;
                return false;
            }
            return keyed.TryGetValue(key, out value);
        }
    }

    public static class Translator
    {
        private static readonly HashSet<string> warnedKeys = new HashSet<string>();

        /// <summary>
        /// Arguments go through string.Format in the invariant culture, so values use {0}-style
        /// slots and a format error returns the unformatted text, while the game's Translate takes
        /// named arguments and formats them its own way.
        /// </summary>
        public static string Translate(this string key, params object[] args)
        {
            if (!LanguageDatabase.TryGetKeyed(key, out string value))
            {
                string shownKey = key ?? string.Empty;
                if (warnedKeys.Add(shownKey))
                {
                    Log.Warning("Translation key '" + shownKey + "' is missing.");
                }
                return shownKey;
            }
            if (args == null || args.Length == 0)
            {
                return value;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, value, args);
            }
            catch (FormatException e)
            {
                Log.Error("Translation '" + key + "' could not be formatted with " + args.Length + " argument(s): " + e.Message);
                return value;
            }
        }

        public static bool CanTranslate(this string key)
        {
            return LanguageDatabase.TryGetKeyed(key, out _);
        }
    }
}
