/*
 * Unlike TooltipPositionEnum, this has no None; Bottom, first, is the default.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum TD_ImageButton_TooltipPosition
    {
        Bottom,
        Right,
        Left,
    }
}
