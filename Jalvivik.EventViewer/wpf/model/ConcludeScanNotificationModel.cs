using Jalvivik.ObjectModule;

namespace Jalvivik.EventViewer.wpf.model
{
    /// <summary>
    /// The notice of a scan that ended with threats: Message gives the count, Message2 the reboot
    /// request (empty when none is needed).
    /// </summary>
    public class ConcludeScanNotificationModel
    {
        public string Header { get; set; }

        public string Message { get; set; }

        public string Message2 { get; set; }

        public string CompanyName { get; set; }

        public string DetailsButtonText { get; set; }

        public string DismissButtonText { get; set; }

        public EventViewerIconType IconType { get; set; }

        /// <summary>
        /// The JSON packet both buttons pass on; "view-details" parses it off the UI thread, while
        /// "dismiss" never reads it.
        /// </summary>
        public string Packet { get; set; }
    }
}
