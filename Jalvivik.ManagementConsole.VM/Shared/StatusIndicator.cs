/*
 * Four status indicator states; Pending is the zero default value.
 */
namespace Jalvivik.ManagementConsole.VM.Shared
{
    public enum StatusIndicator { Pending, Running, Completed, Error };
}
