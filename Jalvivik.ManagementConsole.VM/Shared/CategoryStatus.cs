/*
 * Three category states; Running, not Pending, is the zero default.
 */
namespace Jalvivik.ManagementConsole.VM.Shared
{
    public enum CategoryStatus { Running, Pending, Completed };
}
