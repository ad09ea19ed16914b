/*
 * Adds a string extension that hands composite formatting to string.Format.
 */
namespace Jalvivik.CustomControls.WPF
{
    public static class Extensions
    {
        public static string FormatWith(this string s, params object[] args)
        {
            return string.Format(s, args);
        }
    }
}
