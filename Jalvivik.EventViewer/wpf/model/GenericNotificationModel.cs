using Jalvivik.ObjectModule;

namespace Jalvivik.EventViewer.wpf.model
{
    /// <summary>
    /// A one-message notice with a Dismiss button. IconImageSource is the icon file that IconType
    /// names.
    /// </summary>
    public class GenericNotificationModel
    {
        public string Header { get; set; }

        public string Message { get; set; }

        public string CompanyName { get; set; }

        public string DismissButtonText { get; set; }

        public EventViewerIconType IconType { get; set; }

        public string IconImageSource { get; set; }

        /// <summary>
        /// Only ever passed with "dismiss", which hides the notice without parsing the packet.
        /// </summary>
        public string Packet { get; set; }
    }
}
