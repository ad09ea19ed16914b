namespace Jalvivik.EventViewer.wpf.model
{
    /// <summary>
    /// The notice of an application the application control blocked. The second button runs
    /// action, a toast action argument ("view-details" or "reboot-now").
    /// </summary>
    public class AvcNotificationModel
    {
        public string Header { get; set; }

        public string Caption { get; set; }

        public string FileName { get; set; }

        public string Action { get; set; }

        public string CompanyName { get; set; }

        public string AllowButtonText { get; set; }

        public string ViewListsButtonText { get; set; }

        /// <summary>
        /// Separate from Action: this lowercase property is the action the second button sends to
        /// NotificationActions.Run.
        /// </summary>
        public string action { get; set; }

        public string Packet { get; set; }
    }
}
