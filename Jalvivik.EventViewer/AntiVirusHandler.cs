/*
 * Turns antivirus packets into user notifications, either as Windows 10 toast XML strings or as
 * WPF model objects for the in-app window, chosen by the toastType argument. Each entry point
 * checks the packet's subtype first. It then reads counts, scan mode, status and result from the
 * packet to pick localized header and message strings. Finally it hands them to HandlersCommon,
 * which fills the matching template or model. Both methods report success through their bool
 * return and the built object through the out parameter. Every exception is logged and turned into
 * a false return.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.EventViewer.wpf.model;
using Jalvivik.ObjectModule.Packets.AVPackets;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Jalvivik.EventViewer
{
    public class AntiVirusHandler
    {
        /// <summary>
        /// Handles three packet subtypes: malware detection, scanner response and scan conclusion.
        /// Any other subtype, or an exception, returns false with notification left null. A
        /// scanner-response or conclusion packet from a scan mode other than shell or quick returns
        /// true while notification stays null, so callers must check the out value as well as the
        /// result.
        /// </summary>
        public static bool BuildNotification(GenericPacket packet, out object notification, ToastNotificationType toastType)
        {
            notification = null;

            try
            {
                if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeMalwareDetectPacket))
                {
                    Logger.Instance.Trace("Packet is subtype of Protocol.AVScanner.SubTypeMalwareDetectPacket");

                    // Rebuilds the packet as a typed AVMalwareDetectPacket from its JSON, so the
                    // malware fields can be read as properties.
                    AVMalwareDetectPacket avmds = new AVMalwareDetectPacket(packet.ToJson());

                    // Renders the packet's object actions as the text shown after the localized
                    // "Action" label.
                    string action = AVUtils.ObjectActionsAsText(avmds.ObjectActions, true, false);

                    string heading = "";

                    // The heading depends on the scan mode and on how many items remain infected.
                    // Garden-wall mode uses the download-scanner strings; other modes use
                    // "detected" while TotalStillInfected > 0 and "resolved" once it is zero. With
                    // MalwaresDetected = 3 the heading is "3 <plural text>:"; with 1 or 0 it is
                    // just "<singular text>:", with no count.
                    if (avmds.ScanMode == AVUtils.ScanMode.scanModeGardenWall)
                    {
                        heading = avmds.MalwaresDetected > 1 ? String.Format("{0} {1}:", avmds.MalwaresDetected, ResourceMgr.Instance.GetStringValue("JID_DownloadScannerMalwareDetected_Pluralize", "")) : String.Format("{0}:", ResourceMgr.Instance.GetStringValue("JID_DownloadScannerMalwareDetected", ""));
                    }
                    else
                    {
                        if (avmds.TotalStillInfected > 0)
                        {
                            heading = avmds.MalwaresDetected > 1 ? String.Format("{0} {1}:", avmds.MalwaresDetected, ResourceMgr.Instance.GetStringValue("JID_MalwareDetected_Pluralize", "")) : String.Format("{0}:", ResourceMgr.Instance.GetStringValue("JID_MalwareDetected", ""));
                        }
                        else
                        {
                            heading = avmds.MalwaresDetected > 1 ? String.Format("{0} {1}:", avmds.MalwaresDetected, ResourceMgr.Instance.GetStringValue("JID_MalwaresResolved", "")) : String.Format("{0}:", ResourceMgr.Instance.GetStringValue("JID_MalwareResolved", ""));
                        }
                    }

                    string destinationType = string.Empty;
                    bool bSite = false;
                    // The default of -1 means a packet without an ItemType key can never be taken
                    // for a site.
                    int itemType = packet.GetIntValue("ItemType", -1);

                    // A site is reported only for a NetFilter MalPlgType packet whose ItemType is
                    // Site. In that case the full ItemPath is shown and the "Site" label is used
                    // instead of "File".
                    if (packet.IsTypeOf(Protocol.NetFilter.MalPlgType) && itemType == (int)ItemType.Site)
                    {
                        bSite = true;
                        destinationType = avmds.ItemPath;
                    }
                    else
                    {
                        // For files, only the upper-cased file name part of ItemPath is shown,
                        // passed through GetTruncatedPathString with a limit of 25.
                        destinationType = CommonHelper.GetTruncatedPathString(System.IO.Path.GetFileName(avmds.ItemPath).ToUpper(), 25);
                    }

                    // The placeholders in the AM template take, in order: heading, label, escaped
                    // destination, action label, action text, icon path, dismiss text and
                    // view-details text. The destination is XML-escaped because it is placed
                    // inside the toast XML.
                    if (toastType == ToastNotificationType.ToastWindows10)
                    {
                        string notificationTemplate = String.Format(HandlersCommon.GetAMNotificationTemplate(NotificationType.InformationSimple),
                            heading,
                            bSite ? ResourceMgr.Instance.GetStringValue("JID_Site", "") : ResourceMgr.Instance.GetStringValue("JID_File", ""),
                            System.Security.SecurityElement.Escape(destinationType),
                            ResourceMgr.Instance.GetStringValue("JID_Action", ""),
                            action,
                            HandlersCommon.AttentionIconPath,
                            ResourceMgr.Instance.GetStringValue("JID_Dismiss", ""),
                            ResourceMgr.Instance.GetStringValue("JID_ViewDetails", ""));

                        notification = notificationTemplate;
                    }
                    else
                    {
                        // The WPF model keeps the packet JSON in Packet alongside the display
                        // strings.
                        MalwareNotificationModel model = new MalwareNotificationModel()
                        {
                            MalwareDetected = heading,
                            MalwareName = avmds.Name,
                            FileName = string.Format("{0}: {1}", bSite ? ResourceMgr.Instance.GetStringValue("JID_Site", "") : ResourceMgr.Instance.GetStringValue("JID_File", ""), destinationType),
                            Action = string.Format("{0}: {1}", ResourceMgr.Instance.GetStringValue("JID_Action", ""), action),
                            CompanyName = GlobalVar.PRODUCT_NAME,
                            DismissButtonText = ResourceMgr.Instance.GetStringValue("JID_Dismiss", ""),
                            ViewDetailsText = ResourceMgr.Instance.GetStringValue("JID_ViewDetails", ""),
                            Packet = packet.ToJson(),
                        };

                        notification = model;
                    }

                    return true;
                }
                else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeScannerResponse))
                {
                    Logger.Instance.Trace("Packet is subtype of Protocol.AVScanner.SubTypeScannerResponse");

                    // ScanMode should exist here
                    int scanMode = packet.GetIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeUnknown);
                    // Only shell and quick scans produce a notification here. Other modes fall
                    // through to return true with no notification.
                    if ((scanMode == (int)AVUtils.ScanMode.scanModeShellScan) || (scanMode == (int)AVUtils.ScanMode.scanModeQuickScan))
                    {
                        // A failed shell scan shows the packet's ErrorMessage under the brand name
                        // with the error icon, instead of the progress toast.
                        if ((scanMode == (int)AVUtils.ScanMode.scanModeShellScan) && (packet.Result == Protocol.Result.Failed))
                        {
                            return HandlersCommon.BuildGenericNotification(packet, GlobalVar.BRAND_NAME, packet.ErrorMessage, EventViewerIconType.Error, out notification, toastType);
                        }
                        else
                        {
                            string message = "";
                            string header = "";
                            // pause = true makes the scan notification offer a Pause button; the
                            // Pending branch clears it so the button offers Resume instead.
                            bool pause = true;

                            if (packet.Status == Protocol.Status.Running)
                            {
                                if (scanMode == (int)AVUtils.ScanMode.scanModeShellScan)
                                {
                                    string scannedFolderLabel = packet.GetValue(Protocol.AVScanner.ScannedFolderLable, "");
                                    Logger.Instance.Trace(string.Format("scannedFolderLabel = {0}", scannedFolderLabel));
                                    // When the packet names a scanned folder, that label is
                                    // formatted into the folder header; otherwise the generic
                                    // "scanning now" header is used.
                                    if (string.IsNullOrEmpty(scannedFolderLabel))
                                    {
                                        header = ResourceMgr.Instance.GetStringValue("JID_ScanningNowHeader", "");
                                    }
                                    else
                                    {
                                        header = string.Format(ResourceMgr.Instance.GetStringValue("JID_ScanningFolderHeader", ""), scannedFolderLabel);
                                    }
                                    message = ResourceMgr.Instance.GetStringValue("JID_ScanningNowMessage", "");
                                }
                                else if (scanMode == (int)AVUtils.ScanMode.scanModeQuickScan)
                                {
                                    header = ResourceMgr.Instance.GetStringValue("JID_ScheduledScanRunHeader", "");
                                    message = ResourceMgr.Instance.GetStringValue("JID_ScanningNowMessage", "");
                                }
                            }
                            else if (packet.Status == Protocol.Status.Pending)
                            {
                                // Pending is treated as a paused scan, so the headers and messages
                                // switch to the paused texts.
                                pause = false;

                                if (scanMode == (int)AVUtils.ScanMode.scanModeShellScan)
                                {
                                    header = ResourceMgr.Instance.GetStringValue("JID_ScanPausedHeader", "");
                                    message = ResourceMgr.Instance.GetStringValue("JID_ScanPausedMessage", "");
                                }
                                else if (scanMode == (int)AVUtils.ScanMode.scanModeQuickScan)
                                {
                                    header = ResourceMgr.Instance.GetStringValue("JID_ScheduledScanPausedHeader", "");
                                    message = ResourceMgr.Instance.GetStringValue("JID_ScanPausedMessage", "");
                                }
                            }

                            // For any status other than Running or Pending, header and message
                            // stay empty and pause stays true, so an empty progress notification
                            // is still built.
                            if (!HandlersCommon.BuildGenericScanNotification(packet, header, message, EventViewerIconType.Ok, pause, out notification, toastType))
                            {
                                Logger.Instance.Error("Failed to build the notification for ShellScan event");
                                return false;
                            }
                        }
                    }

                    return true;
                }
                else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket))
                {
                    // The conclusion packet is parsed through GetPacketEx so that the scan mode
                    // and detection count can be read.
                    AVConcludeScanPacket avconcl = AVConcludeScanPacket.GetPacketEx(packet.ToJson());

                    Logger.Instance.Trace(string.Format("Packet is subtype of Protocol.AVScanner.SubTypeConcludeScanPacket, scanMode={0}", avconcl._ScanMode));

                    if ((avconcl._ScanMode == AVUtils.ScanMode.scanModeShellScan) || (avconcl._ScanMode == AVUtils.ScanMode.scanModeQuickScan))
                    {
                        string header = string.Empty;
                        // A result other than Succeeded replaces the "scan completed" header with
                        // the packet's error message. An empty error message falls back to the
                        // normal header.
                        if (packet.Result != Protocol.Result.Succeeded)
                        {
                            header = packet.ErrorMessage;
                        }

                        if (avconcl.MalwaresDetected == 0)
                        {
                            // With no detections, the icon is Ok unless an error header was set,
                            // in which case it becomes Attention.
                            if (!HandlersCommon.BuildGenericNotification(packet, string.IsNullOrEmpty(header) ? ResourceMgr.Instance.GetStringValue("JID_ScanCompleted", "") : header, ResourceMgr.Instance.GetStringValue("JID_NoThreatsDetected", ""), string.IsNullOrEmpty(header) ? EventViewerIconType.Ok : EventViewerIconType.Attention, out notification, toastType))
                            {
                                Logger.Instance.Error("Failed to build the notification for ScanCompleted (no threats) event");
                                return false;
                            }
                        }
                        else
                        {
                            Logger.Instance.Trace("SubTypeConcludeScanPacket - threats found");

                            // The singular or plural text is chosen from the count, which is then
                            // formatted into it. For example, 4 detections use the plural text
                            // with 4 substituted for {0}.
                            string message = avconcl.MalwaresDetected == 1 ? ResourceMgr.Instance.GetStringValue("JID_ThreatDetectedAndResolved", "") : ResourceMgr.Instance.GetStringValue("JID_ThreatsDetectedAndResolved", "");
                            message = string.Format(message, avconcl.MalwaresDetected);

                            // The second line asks for a reboot only when the packet says one is
                            // required; otherwise it is empty.
                            string message2 = packet.RebootRequired ? ResourceMgr.Instance.GetStringValue("JID_RebootRequiredAction", "") : string.Empty;

                            if (!HandlersCommon.BuildConcludeScanNotification(packet, string.IsNullOrEmpty(header) ? ResourceMgr.Instance.GetStringValue("JID_ScanCompleted", "") : header, message, message2, EventViewerIconType.Attention, out notification, toastType))
                            {
                                Logger.Instance.Error("Failed to build the notification for ScanCompleted (threat(s)) event");
                                return false;
                            }
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; execution then falls through to return
                // false.
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds an Attention notification for exclude-from-scan packets, covering both excluded
        /// directories and excluded files. Any other subtype, or an exception, returns false with
        /// notification left null.
        /// </summary>
        public static bool BuildShellExcludeNotification(GenericPacket packet, out object notification, ToastNotificationType toastType)
        {
            notification = null;
            try
            {
                if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeExcludedDirectories) || packet.IsSubTypeOf(Protocol.AVScanner.SubTypeExcludedFiles))
                {
                    // Missing counts default to 0. Local and network counts are added together
                    // before the text is chosen.
                    int folders = packet.GetIntValue("folders", 0);
                    int files = packet.GetIntValue("files", 0);
                    int networkFolders = packet.GetIntValue("networkFolders", 0);
                    int networkFiles = packet.GetIntValue("networkFiles", 0);

                    Logger.Instance.Trace(string.Format("Exclude from scanning event. folders={0}, files={1}, networkFolders={2}, networkFiles={3}", folders, files, networkFolders, networkFiles));

                    string text = "";

                    // Folders only (e.g. folders = 2, networkFolders = 1, files = 0) gives the
                    // folders text, and files only gives the files text. Every other case gives
                    // the combined text, including both sums being zero.
                    if ((folders + networkFolders) > 0 && (files + networkFiles) == 0)
                    {
                        text = ResourceMgr.Instance.GetStringValue("JID_Folders_Excluded", "");

                    }
                    else if ((folders + networkFolders) == 0 && (files + networkFiles) > 0)
                    {
                        text = ResourceMgr.Instance.GetStringValue("JID_Files_Excluded", "");
                    }
                    else
                    {
                        text = ResourceMgr.Instance.GetStringValue("JID_Files_And_Folders_Excluded", "");
                    }

                    if (!HandlersCommon.BuildGenericNotification(packet, ResourceMgr.Instance.GetStringValue("JID_Exclude", ""), text, EventViewerIconType.Attention, out notification, toastType))
                    {
                        Logger.Instance.Error("Failed to build the notification for Exclude event");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return false;
        }
    }
}
