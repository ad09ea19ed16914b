/*
 * Polls a cloud endpoint for commands meant for this device and carries each one out locally.
 * GetCommands checks two enable switches, builds the query, asks for an interval update at most
 * once per hour (a timestamp guarded by _locker), and hands a successful response to Parse. Parse
 * reads the "result" array and, per entry, records a product event and then syncs entitlement,
 * applies a new polling interval, or asks the Control Center features service over a named pipe to
 * scan or update signatures. RequestIntervalUpdate and IsRequestIntervalUpdateQueued reset and
 * report the timestamp. Errors are logged rather than thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using System.ServiceModel;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Web;
using Newtonsoft.Json.Linq;
using System.Threading;
using Jalvivik.ObjectModule.Common.Commands;

using static Jalvivik.ObjectModule.Protocol;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.Gateway.Events2;
using Newtonsoft.Json;

namespace Jalvivik.Gateway
{
    /// <summary>
    /// All members are static, so the enable flag, warn-once flag and interval timestamp are shared
    /// by every caller in the process.
    /// </summary>
    public class CommandsMgr
    {
        /// <summary>
        /// Does nothing unless the response succeeded; every exception, including ones thrown on
        /// purpose inside, ends up logged at the outer catch.
        /// </summary>
        private static void Parse(Web web, ProductType productType)
        {
            try
            {
                if(web.IsSuccess)
                {
                    // The whole response is lowercased before parsing, so keys must be looked up
                    // in lowercase ("currentinterval", not "currentInterval"), and ids and command
                    // names also arrive lowercased, which is why commands are compared
                    // case-insensitively. DateParseHandling.None keeps date-like strings as plain
                    // strings.
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(web.Response.ToLower())) { DateParseHandling = DateParseHandling.None })
                    {
                        JObject json = Newtonsoft.Json.Linq.JObject.Load(reader);

                        // Extracting results from JSON response
                        JEnumerable<JToken> results = JEnumerable<Newtonsoft.Json.Linq.JToken>.Empty;
                        try
                        {
                            // A response without "result" yields a null token here; the resulting
                            // error is rethrown with the raw response text so the log shows what
                            // came back.
                            results = json["result"].Children();
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Failed retrieving results attribute from:" + web.Response + ", err:" + ex.Message);
                        }

                        // Any exception from one command aborts the loop, so commands after a
                        // failing one in the same response are not acted on.
                        if (results.Count() != 0)
                        {
                            foreach (JToken j in results)
                            {
                                // Explicit string casts give null for absent properties rather
                                // than throwing.
                                string id = (string)j["id"];
                                string command = (string)j["command"];

                                // Track last command (Disregard IntervalUpdate commands that are received every hour)
                                if (!string.IsNullOrEmpty(command) && !command.Equals("IntervalUpdate", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        // The event name is the CommandReceived_ prefix joined to
                                        // the lowercased command, e.g. the prefix followed by
                                        // "avquickscan". Event failures are swallowed so reporting
                                        // cannot stop the command from running.
                                        EventsMgr2.PushProductEvent(productType, EventComponentID.ControlCenter, EventFeatureID.Commands, string.Format("{0}{1}", CommandEvent.CommandReceived_, command), false);
                                    }
                                    catch { }
                                }

                                Logger.Instance.Trace("CommandsMgr Parse - Received command:" + command + ", id:" + id);

                                if (command.Equals("RefreshEntitlement", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.Instance.Trace("CommandsMgr Parse - Executing RefreshEntitlement command...");
                                    string verificationData;
                                    // The verification data produced by the sync is not used here.
                                    Jalvivik.Gateway.Entitlement.EntitlementMgr.Sync(false, out verificationData);
                                }
                                else if (command.Equals("IntervalUpdate", StringComparison.OrdinalIgnoreCase))
                                {
                                    long interval = (long)j["currentinterval"];
                                    Logger.Instance.Trace(string.Format("CommandsMgr Parse - received interval update command to:{0}", interval));
                                    // Values below 30 are replaced, not clamped: 10 becomes 300,
                                    // while 30 is kept as 30.
                                    if (interval < 30) 
                                    {
                                        interval = 300;
                                    }
                                    // The interval is applied locally first, then the same value
                                    // is published to the Control Center high-priority queue under
                                    // a fresh Guid.
                                    Commands.Update(interval);
                                    GenericPacket pkt = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeCommandsCurrentInterval, System.Guid.NewGuid().ToString());
                                    pkt.AddLongValue("currentInterval", interval);
                                    pkt.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, pkt.channelid);
                                }
                                else if (command.Equals("AVQuickScan", StringComparison.OrdinalIgnoreCase) ||
                                         command.Equals("AVFullScan", StringComparison.OrdinalIgnoreCase)
                                    )
                                {
                                    // The packet carries the server's command id so the scan can
                                    // be tied back to the request; RequestedByServerCommand marks
                                    // it as server-initiated.
                                    AVScanRequestPacket pkt = new AVScanRequestPacket(id);
                                    if (command.Equals("AVQuickScan", StringComparison.OrdinalIgnoreCase))
                                    {
                                        pkt.SetQuickScanV2Mode();
                                    }
                                    else
                                    {
                                        pkt.SetFullScanMode();
                                    }
                                    pkt.RequestedByServerCommand = true;

                                    // The factory is disposed at the end of the block, so the
                                    // channel is only used inside it; the process-authentication
                                    // behavior must be added before CreateChannel.
                                    using(ChannelFactory<IFeaturesService> channelFactory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                                    {
                                        channelFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                                        IFeaturesService channel = channelFactory.CreateChannel();
                                        if (channel == null)
                                        {
                                            throw new Exception("Failed creating Features scan channel.");
                                        }

                                        // A false return is turned into an exception, which stops
                                        // processing of the remaining commands in this response.
                                        if (!channel.ScanNow(FeatureType.AntiVirusFeature, id, pkt.ToJson()))
                                        {
                                            throw new Exception("Failed invoking the 'ScanNow' command.");
                                        }
                                    }
                                }
                                else if (command.Equals("UpdateSignatures", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Same pipe endpoint and authentication as the scan path; only
                                    // the call differs.
                                    using(ChannelFactory<IFeaturesService> channelFactory = new ChannelFactory<IFeaturesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                                    {
                                        channelFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                                        IFeaturesService channel = channelFactory.CreateChannel();
                                        if (channel == null)
                                        {
                                            throw new Exception("Failed creating Features scan channel.");
                                        }

                                        // The id is passed along with true; a false result throws
                                        // and aborts the remaining commands.
                                        if (!channel.UpdateNow(FeatureType.AntiVirusFeature, id, true))
                                        {
                                            throw new Exception("Failed invoking the 'UpdateNow' command.");
                                        }
                                    }
                                }
                                else
                                {
                                    // Unrecognised commands are logged and passed over, so the
                                    // later commands still run; they are still recorded as events above.
                                    Logger.Instance.Error("CommandsMgr Parse - Error:Unsupported command:" + command, true);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CommandsMgr Parse - Error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Read once when the type initialises, so a later change to wsaMode does not re-enable or
        /// disable polling.
        /// </summary>
        private static bool _enabled = !LocalConfig.wsaMode;
        private static AutoResetEvent _autoResetevt = new AutoResetEvent(false);
        private static object _locker = new object();
        /// <summary>
        /// DateTime.MinValue means an interval update should be requested on the next poll, since
        /// Now minus MinValue is far above one hour.
        /// </summary>
        private static DateTime _lastRequestUpdateIntervalTime = DateTime.MinValue;
        /// <summary>
        /// Ensures the not-supported warning is logged only once per process rather than on every
        /// poll.
        /// </summary>
        private static bool _notSupportedWarnLogged = false;

        /// <summary>
        /// Resets the timestamp so the next GetCommands adds includeIntervalUpdate; the return
        /// value is false in every path.
        /// </summary>
        public static bool RequestIntervalUpdate()
        {
            try
            {
                lock(_locker)
                {
                    _lastRequestUpdateIntervalTime = DateTime.MinValue;
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("CommandsMgr RequestIntervalUpdate - Error:" + ex.Message, true);
            }
            return false;
        }

        public static bool IsRequestIntervalUpdateQueued()
        {
            try
            {
                lock (_locker)
                {
                    // True from a reset until the next poll consumes it by stamping the current
                    // time.
                    return _lastRequestUpdateIntervalTime == DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CommandsMgr IsRequestIntervalUpdateQueued - Error:" + ex.Message, true);
            }
            return false;
        }

        public static void GetCommands(ProductType productType)
        {
            try
            {
                // The disabled warning is logged on every call, unlike the not-supported warning
                // below.
                if(!_enabled)
                {
                    Logger.Instance.Warn("CommandsMgr GetCommands - Feature is disabled.", false);
                    return;
                }

                if(!LocalConfig.Connectivity.CommandsOn)
                {
                    if(!_notSupportedWarnLogged)
                    {
                        Logger.Instance.Warn("CommandsMgr GetCommands - Request denied since cloud devices is not supported in this build.", false);
                        _notSupportedWarnLogged = true;
                    }
                    return;
                }
                // string.Format renders the booleans as "True" and "False", giving e.g.
                // "?deviceId=<id>&full=True&peek=False".
                string query = string.Format("?deviceId={0}&full={1}&peek={2}", Jalvivik.Common.GlobalVar.ProductID, true, false);
                List<KeyValuePair<string, string>> headers = Web.GetClientHeaderValues(productType);

                // retrieve commands and update interval
                lock (_locker)
                {
                    // Example: last request at 10:00, poll at 10:59 gives 0.98 hours and no flag;
                    // a poll at 11:00 gives 1.0, adds the flag and restamps to 11:00. The stamp is
                    // taken before the request, so a failed request still waits a full hour unless
                    // RequestIntervalUpdate is called.
                    if((DateTime.Now - _lastRequestUpdateIntervalTime).TotalHours >= 1)
                    {
                        _lastRequestUpdateIntervalTime = DateTime.Now;
                        query += string.Format("&includeIntervalUpdate={0}", true);
                    }
                }

                // The interval-update flag, when added, is already part of the query sent here.
                Web webResp = Web.GetEx(URLs.getCommandsURL + query, "" , "" , headers, false);

                if (webResp.IsSuccess)
                {
                    // Only successful responses are parsed; failures are silently dropped until
                    // the next poll.
                    CommandsMgr.Parse(webResp, productType);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CommandsMgr GetCommands - Error:" + ex.Message, true);
            }
        }
    }
}
