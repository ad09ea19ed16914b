/*
 * Three update modes; Regular is the zero default value.
 */
namespace Jalvivik.ManagementConsole.VM.Settings
{
    public enum UpdateMode { Regular, Initial, ProductOnly }
}
