/*
 * Two button display choices for a report info line: Text, Refresh.
 */
namespace Jalvivik.ManagementConsole.VM.Shared
{
    public enum ReportInfoLineButtonDisplay { Text, Refresh };
}
