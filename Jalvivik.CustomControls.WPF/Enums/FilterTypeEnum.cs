/*
 * Filter kinds; None is first, so it is the default value.
 */
namespace Jalvivik.CustomControls.WPF.Enums
{
    public enum FilterTypeEnum
    {
        None,
        Application,
        Images,
        Documents,
        Custom
    }
}
