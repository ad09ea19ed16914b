/*
 * Holds the shared toast XML templates and the builders that fill them for Windows 10 toasts, or
 * that fill equivalent WPF model objects for the in-app window. Each template's numbered
 * placeholders are filled positionally by string.Format in the matching Build method. Header and
 * message text is XML-escaped there before insertion. Icon file paths are resolved from the assets
 * folder returned by Directories.GetAssetsFolder. Each builder logs its own exceptions and returns
 * false instead of throwing.
 */
using Jalvivik.ObjectModule;
using Jalvivik.EventViewer.wpf.model;
using System;
using System.IO;
using Jalvivik.Common;

namespace Jalvivik.EventViewer
{
    public class HandlersCommon
    {

        /// <summary>
        /// Both paths are computed once, when the class is first used, so they keep the assets
        /// folder location from that moment. The Build methods that switch on icon type compute
        /// their paths again on each call.
        /// </summary>
        public static string AttentionIconPath = BuildAttentionIconPath();
        
        public static string OkIconPath = BuildOkIconPath();
        
        /// <summary>
        /// Only InformationSimple yields a template; every other type returns an empty string, and
        /// formatting that produces an empty toast string.
        /// </summary>
        public static string GetAMNotificationTemplate(NotificationType type)
        {
            string notificationTemplate = "";

            if (type == NotificationType.InformationSimple)
            {
                // The placeholders are heading, label, value, action label, action text, icon
                // path, dismiss text and view-details text. The view-details button ({7}) comes
                // before dismiss ({6}), and each action's arguments value identifies the pressed
                // button when the toast is activated.
                notificationTemplate = "<toast launch=\"NordeVik-ToastNotification\" duration=\"long\">" + 
                "   <visual>" + 
                "       <binding template=\"ToastGeneric\">" +
                "           <text id=\"1\">{0}</text>" +
                "           <text id=\"3\">{1}: {2}</text>" +
                "           <text id=\"4\">{3}: {4}</text>" +
                "           <image placement=\"appLogoOverride\" src=\"{5}\" />" +
                "       </binding>" +
                "   </visual>" +
                "   <actions>" +
                "       <action content=\"{7}\" arguments=\"view-details\" />" +
                "       <action content=\"{6}\" arguments=\"dismiss\" />" +
                "   </actions>" +
                "</toast>";
            }

            return notificationTemplate;
        }

        /// <summary>
        /// Same layout as the AM template, but the first button carries the fixed "allow" argument.
        /// The second button's argument comes from placeholder {8}, so callers must pass nine
        /// values.
        /// </summary>
        public static string GetAVCNotificationTemplate(NotificationType type)
        {
            string notificationTemplate = "";

            if (type == NotificationType.InformationSimple)
            {
                notificationTemplate = "<toast launch=\"NordeVik-ToastNotification\" duration=\"long\">" +
                "   <visual>" +
                "       <binding template=\"ToastGeneric\">" +
                "           <text id=\"1\">{0}</text>" +
                "           <text id=\"3\">{1}: {2}</text>" +
                "           <text id=\"4\">{3}: {4}</text>" +
                "           <image placement=\"appLogoOverride\" src=\"{5}\" />" +
                "       </binding>" +
                "   </visual>" +
                "   <actions>" +
                "       <action content=\"{6}\" arguments=\"allow\" />" +
                "       <action content=\"{7}\" arguments=\"{8}\" />" +
                "   </actions>" +
                "</toast>";
            }

            return notificationTemplate;
        }

        /// <summary>
        /// Three text lines fill {0} to {2}: header, detection message and optional second message.
        /// {3} is the icon, {4} the details button and {5} the dismiss button.
        /// Non-InformationSimple types return an empty string.
        /// </summary>
        public static string GetConcludeScanNotificationTemplate(NotificationType type)
        {
            string notificationTemplate = "";

            if (type == NotificationType.InformationSimple)
            {
                notificationTemplate = "<toast launch=\"NordeVik-ToastNotification\" duration=\"long\">" +
                "   <visual>" +
                "       <binding template=\"ToastGeneric\">" +
                "           <text id=\"1\">{0}</text>" +
                "           <text id=\"2\">{1}</text>" +
                "           <text id=\"3\">{2}</text>" +
                "           <image placement=\"appLogoOverride\" src=\"{3}\" />" +
                "       </binding>" +
                "   </visual>" +
                "   <actions>" +
                "       <action content=\"{4}\" arguments=\"view-details\" />" +
                "       <action content=\"{5}\" arguments=\"dismiss\" />" +
                "   </actions>" +
                "</toast>";
            }

            return notificationTemplate;
        }

        /// <summary>
        /// The type argument is not consulted, so every type gets the same two-line toast with a
        /// single dismiss button.
        /// </summary>
        public static string GetGenericNotificationTemplate(NotificationType type)
        {
            string notificationTemplate = "<toast launch=\"NordeVik-ToastNotification\" duration=\"long\">" +
                "   <visual>" +
                "       <binding template=\"ToastGeneric\">" +
                "           <text id=\"1\">{0}</text>" +
                "           <text id=\"2\">{1}</text>" +
                "           <image placement=\"appLogoOverride\" src=\"{2}\" />" +
                "       </binding>" +
                "   </visual>" +
                "   <actions>" +
                "       <action content=\"{3}\" arguments=\"dismiss\" />" +
                "   </actions>" +
                "</toast>";

            return notificationTemplate;
        }

        /// <summary>
        /// {3} is the pause/resume label and {4} the matching activation argument, so one button
        /// switches meaning with the scan state; {5} is the cancel-scan label.
        /// </summary>
        public static string GetGenericScanNotificationTemplate(NotificationType type)
        {
            string notificationTemplate = "<toast launch=\"NordeVik-ToastNotification\" duration=\"long\" >" +
                "   <visual>" +
                "       <binding template=\"ToastGeneric\">" +
                "           <text id =\"1\">{0}</text>" +
                "           <text id=\"2\">{1}</text>" +
                "           <image placement=\"appLogoOverride\" src=\"{2}\" />" +
                "       </binding>" +
                "   </visual>" +
                "   <actions>" +
                "       <action content=\"{3}\" arguments=\"{4}\" />" +
                "       <action content=\"{5}\" arguments=\"cancel\" />" +
                "   </actions>" +
                "</toast>";

            return notificationTemplate;
        }

        /// <summary>
        /// Builds the in-progress scan notification. The pause flag drives both the button label
        /// and the argument: true gives the Pause text with "pause", false gives the Resume text
        /// with "resume".
        /// </summary>
        public static bool BuildGenericScanNotification(GenericPacket packet, string header, string displayMessage, EventViewerIconType iconType, bool pause, out object notification, ToastNotificationType toastType)
        {
            notification = null;
            try
            {
                string notificationTemplate = string.Empty;

                if (toastType == ToastNotificationType.ToastWindows10)
                {
                    // The header and message are escaped so characters such as < or & in localized
                    // or folder text cannot break the toast XML.
                    notificationTemplate = string.Format(GetGenericScanNotificationTemplate(NotificationType.InformationSimple),
                        System.Security.SecurityElement.Escape(header),
                        System.Security.SecurityElement.Escape(displayMessage),
                        OkIconPath,
                        pause ? ResourceMgr.Instance.GetStringValue("JID_Pause", "") : ResourceMgr.Instance.GetStringValue("JID_Resume", ""),
                        pause ? "pause" : "resume",
                        ResourceMgr.Instance.GetStringValue("JID_CancelScan", ""));

                    notification = notificationTemplate;
                }
                else
                {
                    // The WPF model records Paused so the view can tell which action its button
                    // performs.
                    GenericScanNotificationModel model = new GenericScanNotificationModel()
                    {
                        Header = header,
                        Message = displayMessage,
                        CompanyName = GlobalVar.PRODUCT_NAME,
                        Paused = pause,
                        PauseResumeButtonText = pause ? ResourceMgr.Instance.GetStringValue("JID_Pause", "") : ResourceMgr.Instance.GetStringValue("JID_Resume", ""),
                        CancelButtonText = ResourceMgr.Instance.GetStringValue("JID_CancelScan", ""),
                        IconType = EventViewerIconType.Ok,
                        Packet = packet.ToJson(),
                    };

                    notification = model;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }
        
        /// <summary>
        /// Resolves the icon file from iconType, then builds either the two-line toast string or a
        /// GenericNotificationModel.
        /// </summary>
        public static bool BuildGenericNotification(GenericPacket packet, string header, string displayMessage, EventViewerIconType iconType, out object notification, ToastNotificationType toastType)
        {
            notification = null;
            string iconImageSource = string.Empty;

            // Icon types other than Ok, Attention and Error leave the path empty. File.Exists("")
            // is false, so that case is logged as a missing icon.
            switch (iconType)
            {
                case EventViewerIconType.Ok:
                    iconImageSource = BuildOkIconPath();
                    break;

                case EventViewerIconType.Attention:
                    iconImageSource = BuildAttentionIconPath();
                    break;

                case EventViewerIconType.Error:
                    iconImageSource = BuildErrorIconPath();
                    break;
            }

            // A missing icon file is only logged; the notification is still built with that path.
            if (!File.Exists(iconImageSource))
            {
                Logger.Instance.Error(string.Format("The icon file {0} does not exist", iconImageSource));
            }

            try
            {
                string notificationTemplate = string.Empty;

                if (toastType == ToastNotificationType.ToastWindows10)
                {
                    Logger.Instance.Trace("Build a Windows 10 toast notification (generic notification)");

                    // Argument order matches the generic template: escaped header {0}, escaped
                    // message {1}, icon path {2}, dismiss label {3}.
                    notificationTemplate = string.Format(GetGenericNotificationTemplate(NotificationType.InformationSimple),
                        System.Security.SecurityElement.Escape(header),
                        System.Security.SecurityElement.Escape(displayMessage),
                        iconImageSource,
                        ResourceMgr.Instance.GetStringValue("JID_Dismiss", ""));

                    notification = notificationTemplate;
                }
                else
                {
                    GenericNotificationModel model = new GenericNotificationModel()
                    {
                        Header = header,
                        Message = displayMessage,
                        CompanyName = GlobalVar.PRODUCT_NAME,
                        DismissButtonText = ResourceMgr.Instance.GetStringValue("JID_Dismiss", ""),
                        IconType = iconType,
                        IconImageSource = iconImageSource,
                        Packet = packet.ToJson(),
                    };

                    notification = model;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds the end-of-scan summary with two message lines, a details button and a dismiss
        /// button. It takes the same toast-or-model route as the generic builder.
        /// </summary>
        public static bool BuildConcludeScanNotification(GenericPacket packet, string header, string displayMessage, string displayMessage2, EventViewerIconType iconType, out object notification, ToastNotificationType toastType)
        {
            notification = null;
            string iconImageSource = string.Empty;

            switch (iconType)
            {
                case EventViewerIconType.Ok:
                    iconImageSource = BuildOkIconPath();
                    break;

                case EventViewerIconType.Attention:
                    iconImageSource = BuildAttentionIconPath();
                    break;

                case EventViewerIconType.Error:
                    iconImageSource = BuildErrorIconPath();
                    break;
            }

            if (!File.Exists(iconImageSource))
            {
                Logger.Instance.Error(string.Format("The icon file {0} does not exist", iconImageSource));
            }

            try
            {
                string notificationTemplate = string.Empty;

                if (toastType == ToastNotificationType.ToastWindows10)
                {
                    Logger.Instance.Trace("Build a Windows 10 toast notification");

                    // Arguments follow the conclude template: three escaped text lines, then the
                    // icon, then the details and dismiss labels as {4} and {5}.
                    notificationTemplate = string.Format(GetConcludeScanNotificationTemplate(NotificationType.InformationSimple),
                        System.Security.SecurityElement.Escape(header),
                        System.Security.SecurityElement.Escape(displayMessage),
                        System.Security.SecurityElement.Escape(displayMessage2),
                        AttentionIconPath,
                        ResourceMgr.Instance.GetStringValue("JID_ConcludeScanDetails", ""),
                        ResourceMgr.Instance.GetStringValue("JID_Dismiss", ""));

                    notification = notificationTemplate;
                }
                else
                {
                    ConcludeScanNotificationModel model = new ConcludeScanNotificationModel()
                    {
                        Header = header,
                        Message = displayMessage,
                        Message2 = displayMessage2,
                        CompanyName = GlobalVar.PRODUCT_NAME,
                        DetailsButtonText = ResourceMgr.Instance.GetStringValue("JID_ConcludeScanDetails", ""),
                        DismissButtonText = ResourceMgr.Instance.GetStringValue("JID_Dismiss", ""),
                        IconType = iconType,
                        Packet = packet.ToJson(),
                    };

                    notification = model;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// All three helpers join a fixed icon file name to the assets folder. The result is not
        /// checked here; callers test File.Exists themselves.
        /// </summary>
        private static string BuildAttentionIconPath()
        {
            string clientAssetsFolder = Directories.GetAssetsFolder();
            return Path.Combine(clientAssetsFolder, @"icon-attention-multires.ico");
        }

        private static string BuildOkIconPath()
        {
            string clientAssetsFolder = Directories.GetAssetsFolder();
            return Path.Combine(clientAssetsFolder, @"icon-ok-multires.ico");
        }

        private static string BuildErrorIconPath()
        {
            string clientAssetsFolder = Directories.GetAssetsFolder();
            return Path.Combine(clientAssetsFolder, @"icon-problem-multires.ico");
        }
    }
}
