// Stand-in for the game's language lookup (RoR2.Language): tokens per language, English as fallback.
using System.Collections.Generic;

namespace RoR2
{
    public static class Language
    {
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        public static string currentLanguageName = "en";

        public static void Add(string language, string token, string value)
        {
            if (!tables.TryGetValue(language, out var table)) tables[language] = table = new Dictionary<string, string>();
            table[token] = value;
        }

        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language) =>
            tables.TryGetValue(language, out var t) && t.TryGetValue(token, out string v) ? v
            : tables.TryGetValue("en", out var en) && en.TryGetValue(token, out v) ? v : token;
    }
}
