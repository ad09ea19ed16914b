/*
 * Three delay slider positions; Low is the zero default value.
 */
namespace Jalvivik.ManagementConsole.VM.Security
{
    public enum DelaySlider { Low, Medium, High }
}
