/*
 * Four button kinds; the first, Primary, is the default value.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum ButtonType
    {
        Primary,
        Secondary,
        Tertiary,
        Destructive
    }
}
