using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.Common
{
    /// <summary>The languages the suite ships in and the one it is installed with.</summary>
    public static class LangHelper
    {
        /// <summary>
        /// This is returned by GetInstalledLanguge when the product has no Lang value.
        /// </summary>
        public const string DefaultLang = "en";

        // code -> resource id of the language's name, and the code page its HTML pages use
        private static readonly Dictionary<string, string> Encodings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "en", "windows-1252" }, { "de", "windows-1252" }, { "fr", "windows-1252" }, { "es", "windows-1252" },
            { "it", "windows-1252" }, { "nl", "windows-1252" }, { "pt", "windows-1252" }, { "ja", "shift_jis" }
        };

        public static List<string> GetSupportedLangugeCodes()
        {
            // This builds a new list on each call, so callers may change it freely; its order is
            // the dictionary's enumeration order.
            return Encodings.Keys.ToList();
        }

        /// <summary>Code to the resource id of the language's name, the current language first.</summary>
        public static Dictionary<string, string> GetSupportedLanguges(string currentLang)
        {
            // OrderBy is stable, so only currentLang moves to the front and the others keep their
            // order. A null or unknown currentLang leaves the order as it is. Example id:
            // "JID_Lang_ja".
            return GetSupportedLangugeCodes()
                .OrderBy(code => code.Equals(currentLang, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToDictionary(code => code, code => "JID_Lang_" + code);
        }

        /// <summary>The product's language (its Lang registry value), or defaultLang when none is set.</summary>
        public static string GetInstalledLanguge(string defaultLang = DefaultLang)
        {
            return RegHelper.GetValue(GlobalVar.ProductRootKey, GlobalVar.LangRegVal, defaultLang);
        }

        /// <summary>The encoding (web name) of the language's pages; UTF-8 for others.</summary>
        public static string LangCodeToEncoding(string langCode)
        {
            string encoding;
            // Null becomes an empty key so TryGetValue does not throw. The lookup ignores case
            // ("JA" gives shift_jis), and unknown or empty codes get utf-8.
            return Encodings.TryGetValue(langCode ?? string.Empty, out encoding) ? encoding : "utf-8";
        }
    }
}
