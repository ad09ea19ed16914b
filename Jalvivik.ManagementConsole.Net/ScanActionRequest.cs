using Newtonsoft.Json;

namespace Jalvivik.ManagementConsole.Net
{
    /// <summary>
    /// Actions set on a running scan, sent to the service as JSON through SetScanActions.
    /// </summary>
    public class ScanActionRequest
    {
        /// <summary>
        /// Renaming this changes the JSON key, which is the property name by default.
        /// </summary>
        public bool IsShutdownWhenComplete { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
