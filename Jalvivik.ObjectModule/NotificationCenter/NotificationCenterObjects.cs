/*
 * Plain data holders: a snapshot carries a title, subtitle, severity and report-line
 * notifications, and a container keys snapshots by severity.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.NotificationCenter
{
    public class NotificationCenterSnapshotBySeverity
    {
        /// <summary>
        /// Holds one snapshot per severity, since Dictionary.Add throws on a repeated key.
        /// </summary>
        public Dictionary<ReportSeverity, NotificationCenterSnapshot> notifications;

        public NotificationCenterSnapshotBySeverity()
        {
            this.notifications = new Dictionary<ReportSeverity, NotificationCenterSnapshot>();
        }
    }

    public class NotificationCenterSnapshot
    {
        public string title;
        public string subTitle;

        public ReportSeverity severity;
        public List<ReportLineNotificationCenter> reportLinesNotifications;

        public NotificationCenterSnapshot()
        {
            // Starts empty rather than null, so lines can be appended at once.
            this.reportLinesNotifications = new List<ReportLineNotificationCenter>();
        }
    }
}
