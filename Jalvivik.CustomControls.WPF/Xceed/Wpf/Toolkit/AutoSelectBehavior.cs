/*
 * Auto-select either never or when focus arrives; Never is the default.
 */
namespace Xceed.Wpf.Toolkit
{
    public enum AutoSelectBehavior
    {
        Never,
        OnFocus,
    }
}
