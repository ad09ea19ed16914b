/*
 * Progress display states, several with Small variants; NA, first, is the default value.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum TD_Progress_Mode
    {
        NA,
        Pending,
        Seeking,
        SeekingSmall,
        Working,
        WorkingSmall,
        Success,
        SuccessSmall,
        Failure,
        Warning,
        WorkingNoProgress,
        Paused
    }
}
