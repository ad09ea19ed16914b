/*
 * Names except Unknown match the severity color converter's cases; High, first, is the default.
 */
namespace Jalvivik.CustomControls.WPF.Enums
{
    public enum SeverityEnum
    {
        High,
        Medium,
        Low,
        Normal,
        None,
        Bullet,
        BulletIdented,
        Tooltip,
        MediumPaused,
        Unknown
    }
}
