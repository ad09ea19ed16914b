/*
 * Holds a scan path together with a separate text used to display it.
 */
using System.Windows;


namespace Jalvivik.ManagementConsole.VM.Security
{
    public class CustomScanPathModel : BaseModel
    {
        public string DisplayPath { get; set; }
        public string Path { get; set; }

        public CustomScanPathModel()
        {
        }
    }
}
