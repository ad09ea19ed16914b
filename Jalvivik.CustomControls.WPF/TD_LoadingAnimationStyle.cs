/*
 * Loading animation shapes; ThreeDots, first, is the default value.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum TD_LoadingAnimationStyle
    {
        ThreeDots,
        Arcs,
        ArcsRing,
        DoubleBounce,
        FlipPlane,
        Pulse,
        Ring,
        Wave,
    }
}
