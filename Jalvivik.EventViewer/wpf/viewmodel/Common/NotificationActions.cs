using Jalvivik.Common;
using Jalvivik.EventViewer.Handlers;
using Jalvivik.ObjectModule;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Jalvivik.EventViewer.wpf.viewmodel.Common
{
    /// <summary>
    /// Runs a button of a WPF notice. The actions are named by the toast action arguments
    /// ("view-details", "allow", "view-lists", "pause", "resume", "cancel", "reboot-now",
    /// "dismiss"), so a notice does the same in the window as in a Windows 10 toast.
    /// </summary>
    public static class NotificationActions
    {
        /// <summary>
        /// Hides the notice that holds the view, which completes it, and runs the action on the
        /// notice's packet (JSON) off the UI thread, since most actions call the service.
        /// </summary>
        public static void Run(FrameworkElement view, string action, string packet)
        {
            try
            {
                Logger.Instance.Trace($"The notification button \"{action}\" was clicked on");

                // "dismiss" needs no work beyond hiding the notice, so no task is started.
                if (action != "dismiss")
                {
                    // Not awaited, so the notice hides without waiting for the service. The packet
                    // is parsed inside the task, so a bad packet is logged by Execute and does not
                    // stop the hide.
                    Task.Run(() => Execute(action, new GenericPacket(packet)));
                }

                (Window.GetWindow(view) as NotificationWindow)?.HideNotification();
            }
            catch (Exception ex)
            {
                // An error here, such as a null view, is logged and not rethrown to the click
                // handler.
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        private static void Execute(string action, GenericPacket packet)
        {
            try
            {
                // A null or unknown action matches no case and does nothing.
                switch (action)
                {
                    case "reboot-now":
                        CommonHelper.Restart(20, "");
                        break;
                    case "view-details":
                        UserActionHandlers.OnViewMalwareDetails(packet);
                        break;
                    case "allow":
                        UserActionHandlers.OnAVCAllow(packet);
                        break;
                    case "view-lists":
                        UserActionHandlers.OnAVCViewLists(packet);
                        break;
                    case "pause":
                        UserActionHandlers.NotifySecurityCenterToPauseScan(packet);
                        break;
                    case "resume":
                        UserActionHandlers.NotifySecurityCenterToResumeScan(packet);
                        break;
                    case "cancel":
                        UserActionHandlers.NotifySecurityCenterToCancelScan(packet);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }
    }
}
