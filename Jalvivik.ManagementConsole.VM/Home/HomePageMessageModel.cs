/*
 * Turns a notification-center snapshot into the home page's message banner: a status, title,
 * subtitle and the list of notification view models built from the snapshot's report lines. The
 * count properties and FirstNotification are computed on each read from that list, so the view can
 * choose a layout for none, one, two or more notifications. The commands passed to FromDA are
 * stored as given and forwarded to each notification, so dismiss and action handling stay with the
 * caller.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.NotificationCenter;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Home
{
    public class HomePageMessageModel : BaseModel
    {
        public HomePageMessageStatus Status { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public bool HasSubtitle { get { return !string.IsNullOrEmpty(SubTitle); } }
        public bool HasNotidications { get; set; }
        List<HomePageNotificationModel> _notifications;
        /// <summary>
        /// Null when the snapshot had no notification lines, and every count-based property below
        /// treats null as zero. Replacing the list raises no change event, either for this property
        /// or for the properties derived from it.
        /// </summary>
        public List<HomePageNotificationModel> Notifications
        {
            get { return _notifications; }
            set { _notifications = value; }
        }
        public HomePageNotificationModel FirstNotification { get { return Notifications?.FirstOrDefault(); } }
        /// <summary>
        /// Exactly one of these four flags is true for any count. For example, 0 gives
        /// NoNotifications, 2 gives DualNotifications and 5 gives ManyNotifications.
        /// </summary>
        public bool NoNotifications { get { return NotificationCount == 0; } }
        public bool SingleNotification { get { return NotificationCount == 1; } }
        public bool DualNotifications { get { return NotificationCount == 2; } }
        public bool ManyNotifications { get { return NotificationCount > 2; } }
        public int NotificationCount { get { return Notifications?.Count ?? 0; } }
        public string NotificationCountMessage
        {
            get
            {
                return BaseVM.Resx("JID_MC_BTN_HOMEPAGE_MESSAGES_F", NotificationCount);
            }
        }
        /// <summary>
        /// False when the list is null or empty, or when no notification has IsDismissable set.
        /// </summary>
        public bool CanDismissAll { get { return Notifications != null && Notifications.Any(n => n.IsDismissable); } }

        private bool _enableAction = true;
        /// <summary>
        /// Starts true through _enableAction, and the setter raises a change event only when the
        /// value actually changes.
        /// </summary>
        public bool EnableDismissAll
        {
            get
            {
                return _enableAction;
            }
            set
            {
                if (value != _enableAction)
                {
                    _enableAction = value;
                    NotifyPropertyChanged(nameof(EnableDismissAll));
                }
            }
        }

        public ICommand DismissAllCommand { get; set; }
        public ICommand btnExpandMessages_Click { get; set; }

        /// <summary>
        /// Each snapshot line becomes a HomePageNotificationModel that shares the same dismissOne
        /// and action commands. expandCommand backs btnExpandMessages_Click.
        /// </summary>
        public static HomePageMessageModel FromDA(NotificationCenterSnapshot data, ICommand expandCommand, ICommand dismissAll, ICommand dismissOne, ICommand action)
        {

            return new HomePageMessageModel
            {
                btnExpandMessages_Click = expandCommand,
                Status = HomePageMessageModel.FromDA(data.severity),
                Title = data.title,
                SubTitle = data.subTitle,
                Notifications = data.reportLinesNotifications?.Select(r => HomePageNotificationModel.FromDA(r, dismissOne, action)).ToList(),
                DismissAllCommand = dismissAll
            };



        }

        /// <summary>
        /// Only Normal, Medium and High map to a specific status. Every other severity, such as Low
        /// or None, yields Neutral.
        /// </summary>
        public static HomePageMessageStatus FromDA(ReportSeverity severity)
        {
            switch (severity)
            {
                case ReportSeverity.Normal:
                    return HomePageMessageStatus.Safe;
                case ReportSeverity.Medium:
                    return HomePageMessageStatus.Alerted;
                case ReportSeverity.High:
                    return HomePageMessageStatus.Unsafe;
                default:
                    return HomePageMessageStatus.Neutral;
            }
        }

    }
}
