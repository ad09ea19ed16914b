/*
 * Builds an application-blocking notification from a generic packet, either as a Windows 10 toast
 * template string or as an AvcNotificationModel for the WPF view. The packet is re-read as an
 * AVMalwareDetectPacket, whose item path, object actions, still-infected count and reboot flag
 * choose the captions, texts and button actions. All visible text comes from the resource manager.
 * The caller picks the form with toastType and must cast the out object to match.
 */
using Jalvivik.Common;
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Packets.AVPackets;
using System;
using System.IO;

namespace Jalvivik.EventViewer
{
    /// <summary>
    /// Builds the application-blocking notice for packets whose scanner field is "avc".
    /// </summary>
    public class ProgramAccessHandler
    {
        
        /// <summary>
        /// Returns true only after notification is set. It returns false, with notification left
        /// null, for packets whose scanner is not "avc" and when any exception is thrown.
        /// </summary>
        public static bool BuildNotification(GenericPacket packet, out object notification, ToastNotificationType toastType)
        {
            notification = null;

            try
            {
                // The comparison ignores case, and a missing scanner field reads as empty, so the
                // packet is not handled.
                if (packet.GetValue("scanner", "").ToLower() == "avc".ToLower())
                {
                    // The packet is round-tripped through JSON so its fields can be read as typed
                    // properties.
                    AVMalwareDetectPacket avmds = new AVMalwareDetectPacket(packet.ToJson());
                    // Only the file name of ItemPath is kept, upper-cased and truncated with a
                    // limit of 25. The truncated text goes through Path.GetFileName again, so any
                    // directory part it contains is dropped.
                    string filename = Path.GetFileName(CommonHelper.GetTruncatedPathString(Path.GetFileName(avmds.ItemPath).ToUpper(), 25)).ToUpper();
                    string action = AVUtils.ObjectActionsAsText(avmds.ObjectActions, true, false);
                    // A registry value of zero or a missing value gives the first button Close
                    // text; any non-zero value gives it Allow App text. The template's first
                    // action argument stays "allow" either way.
                    string allowOverride = RegHelper.GetDwordValue(GlobalVar.AntiVirusAVCRootKey, "AVCAllowUserOverride", 0) == 0 ? ResourceMgr.Instance.GetStringValue("JID_Close", "") : ResourceMgr.Instance.GetStringValue("JID_AllowApp", "");
                    // This action id is used by the second button unless a reboot is required, in
                    // which case both its text and its id switch to reboot-now.
                    string action1 = "view-details";
                    string action1_text = ResourceMgr.Instance.GetStringValue("JID_ViewDetails", "");

                    if (toastType == ToastNotificationType.ToastWindows10)
                    {
                        // The nine arguments fill the template's placeholders in this order. A
                        // TotalStillInfected of 1 selects the app-detected caption, and 0 selects
                        // the plain caption.
                        string notificationTemplate = String.Format(HandlersCommon.GetAVCNotificationTemplate(NotificationType.InformationSimple),
                            avmds.TotalStillInfected > 0 ? ResourceMgr.Instance.GetStringValue("JID_AvcCaptionAppDetected", "") + ":" : ResourceMgr.Instance.GetStringValue("JID_AvcCaption", "") + ":",
                            ResourceMgr.Instance.GetStringValue("JID_File", ""),
                            filename,
                            ResourceMgr.Instance.GetStringValue("JID_Action", ""),
                            action,
                            HandlersCommon.AttentionIconPath,
                            allowOverride,
                            avmds.RebootRequired ? ResourceMgr.Instance.GetStringValue("JID_RebootNowButton", "") : action1_text,
                            avmds.RebootRequired ? "reboot-now" : action1);

                        notification = notificationTemplate;
                    }
                    else
                    {
                        // Unlike the toast string, the model also carries a header, the product
                        // name and the full packet JSON.
                        AvcNotificationModel model = new AvcNotificationModel()
                        {
                            Header = ResourceMgr.Instance.GetStringValue("JID_AvcHeader", ""),
                            Caption = avmds.TotalStillInfected > 0 ? ResourceMgr.Instance.GetStringValue("JID_AvcCaptionAppDetected", "") + ":" : ResourceMgr.Instance.GetStringValue("JID_AvcCaption", "") + ":",
                            FileName = string.Format("{0}: {1}", ResourceMgr.Instance.GetStringValue("JID_File", ""), filename),
                            Action = string.Format("{0}: {1}", ResourceMgr.Instance.GetStringValue("JID_Action", ""), action),
                            CompanyName = GlobalVar.PRODUCT_NAME,
                            AllowButtonText = allowOverride,
                            ViewListsButtonText = avmds.RebootRequired ? ResourceMgr.Instance.GetStringValue("JID_RebootNowButton", "") : action1_text,
                            action = avmds.RebootRequired ? "reboot-now" : action1,
                            Packet = avmds.ToJson(),
                        };

                        notification = model;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Control then falls through to return false.
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }
    }
}
