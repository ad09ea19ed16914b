/*
 * Returns a display color for a category. A color already in #RRGGBB form is returned as given.
 * Otherwise a random color is generated once per category and cached in a static map, so later
 * calls for that category get the same color. The lock serializes use of that map and the shared
 * Random, and any exception makes the method return the supplied default.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Jalvivik.Common
{
    public static class Colors
    {
        private static object _locker = new object();

        private static Dictionary<string, string> _webfltColors;
        private static Random _webftlColorRandomizer;

        public static string GetColorForCat(string cat, string color, string _default = "#e9972b")
        {
            try
            {
                lock (_locker)
                {
                    // For example, "#1A2b3C" passes, while "#FFF" and "1A2B3C" fail. A null color
                    // makes IsMatch throw, which ends at the default.
                    Regex r = new Regex(@"^#[a-fA-F0-9]{6}$");
                    if(r.IsMatch(color))
                    {
                        return color;
                    }

                    Logger.Instance.Warn($"Failed to get valid color for category: {cat}. Color: {color}", false);

                    if (_webfltColors == null)
                    {
                        _webfltColors = new Dictionary<string, string>();
                    }
                    if (_webftlColorRandomizer == null)
                    {
                        _webftlColorRandomizer = new Random();
                    }
                    if (!_webfltColors.ContainsKey(cat))
                    {
                        // Next(0x1000000) yields 0 to 0xFFFFFF, so X6 always gives six uppercase
                        // digits; for example, 255 becomes "#0000FF".
                        _webfltColors.Add(cat, "#" + string.Format("{0:X6}", _webftlColorRandomizer.Next(0x1000000)));
                    }

                    return _webfltColors[cat];
                }
            }
            catch (Exception) { }
            return _default;
        }
    }
}
