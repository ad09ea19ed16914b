/*
 * Defines one enum of three placement choices for these controls.
 */
namespace Jalvivik.PreSetup.WPF.CustomControls;

#region Custom objects

public enum TD_Button_TooltipPosition
{
    /// <summary>
    /// Bottom is zero, so it is the default value.
    /// </summary>
    Bottom,
    Right,
    Left
}

#endregion
