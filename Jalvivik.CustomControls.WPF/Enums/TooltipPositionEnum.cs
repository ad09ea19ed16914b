/*
 * Tooltip placements numbered explicitly; None is 0 and so the default.
 */
namespace Jalvivik.CustomControls.WPF.Enums
{
    public enum TooltipPositionEnum
    {
        None = 0,
        Bottom = 1,
        Right = 2,
        Left = 3,
    }
}
