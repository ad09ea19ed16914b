/*
 * Static handlers that react to a user's actions on notifications, each taking a GenericPacket and
 * returning nothing. Some handlers open a view in the management console, such as the application
 * exclusion lists or a scan report. Others open a named-pipe WCF channel to the local
 * FeaturesService and send a command: restore an allowed item, or suspend, resume or cancel the
 * scan named by the packet's channel id. Every call builds and disposes its own ChannelFactory, so
 * the handlers share no state. Each handler catches its exceptions and logs them, and the command
 * outcomes are only logged, never returned.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Jalvivik.DAL;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.ApplicationControl;
using Jalvivik.ObjectModule.Net;
using Logger = Jalvivik.Common.Logger;

namespace Jalvivik.EventViewer.Handlers
{
    public class UserActionHandlers
    {
        /// <summary>
        /// Wraps the packet's ItemPath and ApplicationCheckSum in one ApplicationItem with id -1
        /// and Group.None, using empty strings when a key is missing. It serializes that one-item
        /// list to JSON and sends it as the only argument of RestoreInSecuredItems for the
        /// antivirus feature. Within this class, it is reached only through OnAVCAllow once the
        /// registry check has passed.
        /// </summary>
        private static void _onAVCAllow(GenericPacket packet)
        {
            var avcAllowList = new List<ApplicationItem>();

            try
            {
                Logger.Instance.Trace("OnAllow AVC: Packet: " + packet.ToJson());

                avcAllowList.Add(new ApplicationItem(-1, Group.None, packet.GetValue("ItemPath", ""),
                    packet.GetValue("ApplicationCheckSum", ""), AppControlDAL.VisiableAddedItem, AppControlDAL.SecurityCenterAddedItem));

                // The binding configuration name and the pipe address must match what the service
                // exposes; the using block closes the factory on every exit path, including the
                // early returns.
                using (var factory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // The authentication behavior has to be added before CreateChannel, because
                    // CreateChannel opens the factory and its endpoint description can no longer
                    // be changed after that.
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var proxy = factory.CreateChannel();

                    if (proxy == null)
                    {
                        Logger.Instance.Error("OnAllow AVC: Failed creating Features channel.");
                        return;
                    }

                    Logger.Instance.Trace("OnAllow AVC: sending AVC RestoreInSecuredItems command.");

                    List<string> args = new List<string> { Common.NewtonsoftHelper.SerializesObject(avcAllowList) };
                    // The boolean reply only decides which log line is written; nothing retries,
                    // and the caller is not told.
                    if (proxy.RestoreInSecuredItems(FeatureType.AntiVirusFeature, args, null))
                    {
                        Logger.Instance.Trace("OnAllow AVC: the command was successfully invoked");
                        return;
                    }
                    else
                    {
                        Logger.Instance.Error("OnAllow AVC: Failed invoke the RestoreInSecuredItems command.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(@"_onAVCAllow error - " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early returns inside the using block and the
                // catch.
                avcAllowList?.Clear();
            }
        }
        /// <summary>
        /// Ignores the packet and asks the management console to show the application exclusion
        /// lists.
        /// </summary>
        public static void OnAVCViewLists(GenericPacket packet)
        {
            try
            {
                Common.GlobalVar.UNREFERENCED_PARAMETER(packet);

                Logger.Instance.Trace("OnAVCViewLists will show AVC Lists.");

                Common.ManagementConsoleServices.ShowApplicationsExclusion();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -", ex);
            }
        }

        /// <summary>
        /// Acts only when the packet's "scanner" value equals "avc" with case ignored, since both
        /// sides are lowercased; any other sender, or a missing value (which becomes an empty
        /// string), is silently ignored.
        /// </summary>
        public static void OnAVCAllow(GenericPacket packet)
        {
            try
            {
                string _senderExe = packet.GetValue("scanner", "");
                if (_senderExe.ToLower() == "avc".ToLower())
                {
                    Logger.Instance.Trace("User clicked allow AVC application.");
                    // A missing registry value defaults to 0, so the request is refused unless the
                    // value is set to a non-zero number. For example, 1 lets the item be restored,
                    // while 0 or an absent value logs a warning and returns.
                    var _AVCAllowUserOverride = Common.RegHelper.GetDwordValue(Common.GlobalVar.AntiVirusAVCRootKey, "AVCAllowUserOverride", 0u);
                    if (_AVCAllowUserOverride == 0)
                    {
                        Logger.Instance.Warn("AVC allowed request ignored since it is not authorized.");
                        return;
                    }
                    _onAVCAllow(packet);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -", ex);
            }
        }

        /// <summary>
        /// Reads ScanMode as an int (0 if absent), casts it to AVUtils.ScanMode and maps it to a
        /// FeatureType. It then asks the management console to show the report for the packet's
        /// channel id, passing the feature's name as a string.
        /// </summary>
        public static void OnViewMalwareDetails(GenericPacket packet)
        {
            try
            {
                FeatureType featureType = AVUtils.ScanModeToFeatureType((AVUtils.ScanMode)packet.GetIntValue("ScanMode", 0));
                Logger.Instance.Trace(string.Format("Jalvivik.ManagementConsole.exe will show the threat/malware details, channelid:{0}, FeatureType:{1}", packet.channelid, featureType));

                Common.ManagementConsoleServices.ShowAVScanReport(packet.channelid, featureType.ToString());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error -", ex);
            }
        }

        /// <summary>
        /// The packet's channel id names the scan to suspend. The call goes over the same per-call
        /// pipe channel pattern as the other commands, and success or failure is only logged.
        /// </summary>
        public static void NotifySecurityCenterToPauseScan(GenericPacket packet)
        {
            try
            {
                Logger.Instance.Trace("Pause scan: channelid=" + packet.channelid);
                string channelID = packet.channelid;

                using (var factory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var proxy = factory.CreateChannel();

                    if (proxy == null)
                    {
                        Logger.Instance.Error("Pause scan: Failed creating Features channel.");
                        return;
                    }

                    Logger.Instance.Trace("Pause scan: sending Suspend command.");

                    // The service's boolean reply selects the log line; this handler does not
                    // report it anywhere else.
                    if (proxy.SuspendScanNow(FeatureType.AntiSpam, channelID))
                    {
                        Logger.Instance.Trace("Pause scan: the command was successfully invoked");
                        return;
                    }
                    else
                    {
                        Logger.Instance.Error("Pause scan: Failed invoke the Suspend command.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("error - " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the pause handler but sends ResumeScanNow for the channel id carried by the
        /// packet.
        /// </summary>
        public static void NotifySecurityCenterToResumeScan(GenericPacket packet)
        {
            try
            {
                Logger.Instance.Trace("Resume scan: channelid=" + packet.channelid);
                string channelID = packet.channelid;

                using (var factory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var proxy = factory.CreateChannel();

                    if (proxy == null)
                    {
                        Logger.Instance.Error("Resume scan: Failed creating Features channel.");
                        return;
                    }

                    Logger.Instance.Trace("Resume scan: sending Resume command.");

                    if (proxy.ResumeScanNow(FeatureType.AntiSpam, channelID))
                    {
                        Logger.Instance.Trace("Resume scan: the command was successfully invoked");
                        return;
                    }
                    else
                    {
                        Logger.Instance.Error("Resume scan: Failed invoke the Resume command.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("error - " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the pause handler but sends CancelScanNow for the channel id carried by the
        /// packet.
        /// </summary>
        public static void NotifySecurityCenterToCancelScan(GenericPacket packet)
        {
            try
            {
                Logger.Instance.Trace("Cancel scan: channelid=" + packet.channelid);
                string channelID = packet.channelid;

                using (var factory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    factory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var proxy = factory.CreateChannel();

                    if (proxy == null)
                    {
                        Logger.Instance.Error("Cancel scan: Failed creating Features channel.");
                        return;
                    }

                    Logger.Instance.Trace("Pause scan: sending Cancel command.");

                    if (proxy.CancelScanNow(FeatureType.AntiSpam, channelID))
                    {
                        Logger.Instance.Trace("Cancel scan: the command was successfully invoked");
                        return;
                    }
                    else
                    {
                        Logger.Instance.Error("Cancel scan: Failed invoke the Cancel command.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("error - " + ex.Message);
            }
        }
    }
}
