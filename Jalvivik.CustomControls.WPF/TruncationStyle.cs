/*
 * Truncation positions: End or Middle; End, first, is the default.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum TruncationStyle
    {
        End,
        Middle
    }
}
