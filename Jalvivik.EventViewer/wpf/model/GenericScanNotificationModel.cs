using Jalvivik.ObjectModule;

namespace Jalvivik.EventViewer.wpf.model
{
    /// <summary>
    /// The notice of a running or paused scan. Paused is true when the first button pauses the
    /// scan (the scan is running) and false when it resumes it, as the toast's "pause"/"resume"
    /// argument.
    /// </summary>
    public class GenericScanNotificationModel
    {
        public string Header { get; set; }

        public string Message { get; set; }

        public string CompanyName { get; set; }

        /// <summary>
        /// Read when the button is clicked, not when the notice is built, so changing it changes
        /// the action sent.
        /// </summary>
        public bool Paused { get; set; }

        public string PauseResumeButtonText { get; set; }

        public string CancelButtonText { get; set; }

        public EventViewerIconType IconType { get; set; }

        public string Packet { get; set; }
    }
}
