/*
 * Three slider positions, from Low to High; Low is the default.
 */
namespace Jalvivik.ManagementConsole.VM.Security
{
    public enum AVCSlider { Low, Medium, High }
}
