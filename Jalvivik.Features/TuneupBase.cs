/*
 * Runs performance (tuneup) and vulnerability scans and cleans through a native tuneup library,
 * and answers the feature queries for reports, policies, schedules, entitlement and status.
 * ScanNow checks the request and the entitlement, then claims the shared session under lock(this)
 * and starts a background task running _scanNow. _scanNow sends keep-alive and status packets to
 * the control-center queue and gets a session token, either from an encrypted registry copy or by
 * a request over the ODListener queue. It then creates the native client if needed, calls Scan or
 * Clean, and afterwards frees its buffers, reports any failure and asks for the token to be
 * released. SecureNow builds a full-scan request from stored policies, hands it to ScanNow and
 * blocks on _secureNowEvent. OnStart must supply the TuneupSharedSessionData before ScanNow is
 * used, and OnStop cancels any running scan and destroys the native client.
 */
using Jalvivik.BackupRestore;
using Jalvivik.Common;
using static Jalvivik.Common.Marshaling;
using Jalvivik.DAL;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Packets.NotificationCenter;
using Jalvivik.ObjectModule.Packets.Tuneup;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Reports.Tuneup;
using Jalvivik.ObjectModule.Setup;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.Tuneup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Net = Jalvivik.ObjectModule.Net;

namespace Jalvivik.Features
{
    /// <summary>
    /// The same class serves the Tuneup and Vulnerability features, in suite and standalone (SA)
    /// products, by branching on _featureType and _productType inherited from BaseFeature.
    /// </summary>
    public class TuneupBase : BaseFeature
    {
        #region import funcs
        /// <summary>
        /// Returns the native client handle that every later Scan, Clean and CancelScan call needs;
        /// IntPtr.Zero in _clientToken means no client exists yet.
        /// </summary>
        [DllImport(DllFilePath, EntryPoint = "CreateClient", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateClient();

        /// <summary>
        /// Called only from OnStop, under lock(this), right before _clientToken is set back to
        /// IntPtr.Zero.
        /// </summary>
        [DllImport(DllFilePath, EntryPoint = "DestroyClient", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool DestroyClient(IntPtr handle);

        /// <summary>
        /// Every pointer argument is unmanaged memory allocated by _scanNow, which frees it once
        /// this call returns; _scanNow treats the return as the end of the scan. Its last argument
        /// receives a marshalled TuneupProperties struct, and ScanType receives the TuneupScanType
        /// value cast to int.
        /// </summary>
        [DllImport(DllFilePath, EntryPoint = "Scan", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool Scan(
            [In] IntPtr handle,
            [In] IntPtr sessionToken,
            [In] IntPtr channelID,
            [In] int ScanType,
            [In, MarshalAs(UnmanagedType.Bool)] bool standAlone,
            [In] IntPtr PropertiesFile
        );

        /// <summary>
        /// Same argument layout as Scan; _scanNow picks between the two by the request's ScanMode.
        /// </summary>
        [DllImport(DllFilePath, EntryPoint = "Clean", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool Clean(
            [In] IntPtr handle,
            [In] IntPtr sessionToken,
            [In] IntPtr channelID,
            [In] int ScanType,
            [In, MarshalAs(UnmanagedType.Bool)] bool standAlone,
            [In] IntPtr PropertiesFile
        );

        /// <summary>
        /// Cancels by channel ID, so the ID passed must match the one handed to the Scan or Clean
        /// call that is still running.
        /// </summary>
        [DllImport(DllFilePath, EntryPoint = "CancelScan", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool CancelScan([In] IntPtr handle, [In] IntPtr channelID);

        #endregion

        /// <summary>
        /// Created lazily by _createClient and cleared by OnStop, both under lock(this);
        /// CancelScanNow and OnStop read it before calling into the library.
        /// </summary>
        protected IntPtr _clientToken = IntPtr.Zero;
        /// <summary>
        /// Set from OnStart's privateData. A non-empty ChannelID marks a scan in progress: ScanNow
        /// sets it under lock, and _scanNow resets the object when its run ends.
        /// </summary>
        protected TuneupSharedSessionData _tuneupSharedSessionData = null;
        /// <summary>
        /// Relative library path that all DllImport declarations above bind to.
        /// </summary>
        protected const string DllFilePath = @"..\Tuneup\tuneup.dll";
        /// <summary>
        /// Holds the task most recently started by ScanNow; OnStop adds it to the caller's task
        /// list after a successful cancel so the caller can wait for it.
        /// </summary>
        protected Task _scanTask = null;
        /// <summary>
        /// Last known enabled state of a scheduler, compared with incoming scheduler packets in
        /// SetPolicies to push enable and disable events. It stays null until the first scheduler
        /// packet arrives, when it is seeded from the stored task.
        /// </summary>
        private string _schedularEnabledBefore = null;
        /// <summary>
        /// While false, GetTips returns null at once; nothing in this class sets it.
        /// </summary>
        private bool _supportTips = false;
        /// <summary>
        /// Snapshot of the scan in progress, with at most one entry as written by _scanNow; read
        /// through RunningScansData.
        /// </summary>
        private List<RunningScanData> _runningScansData = new List<RunningScanData>();

        /// <summary>
        /// Reads and writes go through lock(this) because _scanNow replaces the list on its worker
        /// task while GetStatistics reads it from other threads.
        /// </summary>
        public List<RunningScanData> RunningScansData
        {
            get
            {
                List<RunningScanData> ret = null;
                lock (this)
                {
                    // Returns a copy so callers can enumerate without racing the next replacement;
                    // the setter stores the given list itself.
                    ret = new List<RunningScanData>(_runningScansData);
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _runningScansData = value;
                }
            }
        }
        /// <summary>
        /// Makes sure a daily background scan task exists, using the suite or standalone task ID
        /// chosen by product type. It returns true when the task already exists or was created, and
        /// false only when an exception was logged. OnStart calls it and ignores the result.
        /// </summary>
        private bool _createDefaultScheduledTask()
        {
            try
            {
                // The suite and standalone products keep separate task IDs, so the existence check
                // and the new task must use the same choice.
                string id = _productType == Net.ProductType.SuiteProduct ? Schedular.TuneupScheduledID : Schedular.TuneupSAScheduledID;
                
                // tuneup scheduled task exists already
                if (TaskSchedularSetting.IsTaskExists(id))
                    return true;

                // create a default scheduled task
                TaskSchedularSetting tts = new TaskSchedularSetting(Tuneup.Type, Tuneup.SubTypeTuneupScheduler, Tuneup.TuneupPoliciesChannelID);

                // Creates the task in the Tuneup scheduler channel under the localized
                // JID_ScheduledScan name, turned on and set to run daily.
                tts.CreateTask(
                        true,
                        ResourceMgr.Instance.GetValue("JID_ScheduledScan"),
                        id,
                        Protection.On,
                        TaskScheduleType.Daily, 
                        TaskVisibilityType.Background,      // always hidden since this is the default tuneup scan schedule
                        1,  // duration
                        6,  // 6AM
                        0   // 0 minute
                        );

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(@"Error - " + ex.Message);
            }

            return false;
        }
        protected void _demo()
        {
        }
        /// <summary>
        /// Creates the native client once and reuses the same handle on later calls. It returns
        /// false only when CreateClient throws, for example a DllNotFoundException when the library
        /// cannot be loaded.
        /// </summary>
        private bool _createClient()
        {
            try
            {
                // Shares lock(this) with OnStop's destroy step, so creating and destroying the
                // handle cannot interleave, and concurrent scans cannot create two handles.
                lock (this)
                {
                    if (_clientToken == IntPtr.Zero)
                    {
                        _clientToken = CreateClient();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(@"_CreateClient Error - " + e.Message);
            }

            return false;
        }
        /// <summary>
        /// Requests a session token over the ODListener shared-memory queue and waits up to two
        /// minutes for the reply. It returns the token, or an empty string on failure with
        /// jidErrMessage set to a resource key. A failed send gives JID_ScannerCommunicationError
        /// and an exception gives the internal-error key; a timeout, a missing reply or a
        /// non-success code falls through to the message-ID lookup at the end.
        /// </summary>
        private string GetSessionToken(Net.FeatureType featureType, out string jidErrMessage)
        {
            jidErrMessage = "";
            string sessionToken = "";

            // A fresh GUID makes the channel ID unique, so this request's reply cannot be confused
            // with any other request's reply.
            GenericPacket op = new GenericPacket(
                Tuneup.Type,
                Tuneup.SubTypeGetPCMaticToken,
                Guid.NewGuid().ToString());
            op.Priority = Priority.High;

            WSABridgeAPIs.WSABridgeRetCode wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.ERROR_OPERATION_FAILED;
            int messageID = -1;

            try
            {
                Logger.Instance.Trace("Tuneup GetSessionToken: invoked.");

                // Records which feature asked, because the same request is used by the Tuneup and
                // Vulnerability variants in suite and standalone products.
                op.FeatureType = featureType;
                // The AsyncData entry is registered before the packet is written, so a reply that
                // arrives quickly still finds a waiter.
                AsyncData ad = new AsyncData(op.channelid);
                _asyncManager.Create(ad);
                if (op.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, op.channelid))
                {
                    // Wait returns false after two minutes without a reply; that case is logged as
                    // a timeout and leaves messageID at -1.
                    if (ad.Wait(new TimeSpan(0, 2, 0)))
                    {
                        ad = _asyncManager.TryGetValue(op.channelid);
                        if (ad?.ListData?.Count > 0)
                        {
                            // Each reply overwrites messageID, wsaRetCode and sessionToken, so
                            // when several replies are queued the last one decides the result.
                            foreach (var jsonData in ad.ListData)
                            {
                                op.Reset();
                                op = new GenericPacket();
                                op.GetPacket(jsonData);
                                messageID = op.GetIntValue(WSA.WSAReturnedMessageID, 0);
                                try
                                {
                                    // A value that cannot be read or cast is treated as
                                    // ERROR_OPERATION_FAILED instead of aborting the whole token
                                    // request.
                                    wsaRetCode = (WSABridgeAPIs.WSABridgeRetCode)op.GetIntValue(WSA.WSAOperationReturnedValue, (int)WSABridgeAPIs.WSABridgeRetCode.ERROR_OPERATION_FAILED);
                                }
                                catch { wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.ERROR_OPERATION_FAILED; }
                                sessionToken = op.GetValue("token");
                            }
                        }
                        else
                        {
                            Logger.Instance.Error($"Tuneup GetSessionToken: ChannelID:{op.channelid} not found in AsyncData");
                            wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.ERROR_OPERATION_FAILED;
                        }
                    }
                    else
                    {
                        Logger.Instance.Error($"Tuneup GetSessionToken: ChannelID:{op.channelid} - Timeout waiting for scanner response");
                        wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.ERROR_OPERATION_FAILED;
                    }
                }
                else
                {
                    Logger.Instance.Error($"Tuneup GetSessionToken: ChannelID:{op.channelid} - Failed to send the operation packet to the AMRT");
                    jidErrMessage = "JID_ScannerCommunicationError";
                    wsaRetCode = WSABridgeAPIs.WSABridgeRetCode.ERROR_OPERATION_FAILED;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Tuneup GetSessionToken Exception Error, ChannelID:{op.channelid} - {e.Message}", true);
                jidErrMessage = "JID_GetWelsaRelInternalErrorInternalError";
            }
            finally
            {
                // Removes the channel's AsyncData registration on every path, including exceptions
                // and timeouts.
                _asyncManager.Remove(op.channelid);
            }
            // Logged at Trace only when the code is ERROR_SUCCESS and a token came back; any other
            // outcome is logged at Error with the same fields.
            Logger.Instance.Write(wsaRetCode == WSABridgeAPIs.WSABridgeRetCode.ERROR_SUCCESS && !string.IsNullOrEmpty(sessionToken) ? LogTag.Trace : LogTag.Error, $"Tuneup GetSessionToken: - wsaRetCode:{wsaRetCode}, messageID:{messageID}, hasToken:{!string.IsNullOrEmpty(sessionToken)}");

            // Reached only when neither the send failure nor the exception path has already chosen
            // a message.
            if (string.IsNullOrEmpty(jidErrMessage))
            {
                // There was an issue in GetWelsaRel operation
                if (wsaRetCode != WSABridgeAPIs.WSABridgeRetCode.ERROR_SUCCESS || string.IsNullOrEmpty(sessionToken))
                {
                    string txtHint = "";
                    // messageID defaults to 0 when the reply lacks it and stays -1 without a
                    // reply, so only positive IDs are looked up. A timeout, for example, leaves -1
                    // and ends with JID_GetWelsaRelInternalErrorInternalError.
                    if (messageID > 0)
                    {
                        try
                        {
                            // A failed hint lookup is logged and leaves txtHint empty, which falls
                            // back to the generic internal-error key below.
                            txtHint = CDLPSetup.GetWSABridgelTextHint((CDLPSetup.WSABridgeFailTextHint)messageID);
                        }
                        catch (System.Exception e) { Logger.Instance.Error($"Tuneup GetSessionToken Exception, failed to get EntitlementRetCode text hint for message id:{messageID}, Error:{e.Message}", true); }
                    }
                    jidErrMessage = !string.IsNullOrEmpty(txtHint) ? txtHint : "JID_GetWelsaRelInternalErrorInternalError";
                }
            }

            return sessionToken;
        }
        /// <summary>
        /// Body of the background scan task started by ScanNow. Every failure jumps to the err
        /// label, the catch block falls through to it, and so does a normal finish, so cleanup runs
        /// once on every path. The success flag and jidErrMessage decide whether an error packet
        /// goes to the control center.
        /// </summary>
        private void _scanNow(string requestJson)
        {
            TuneupScanRequestPacket request = null;
            IntPtr jsonBuf = IntPtr.Zero;
            IntPtr channelIDBuf = IntPtr.Zero;
            IntPtr buf = IntPtr.Zero;
            bool success = false;
            string jidErrMessage = string.Empty;
            string jidErrMsgParam = string.Empty;
            Task t = null;
            // Cancels the keep-alive task; it is cancelled and disposed in the cleanup section
            // after err.
            CancellationTokenSource cts = new CancellationTokenSource();
            var token = cts.Token;
            string sessionToken = "";

            try
            {
                request = new TuneupScanRequestPacket();
                // requestJson is the copy ScanNow serialized from its own parsed packet; if it
                // cannot be parsed again, request stays non-null and the cleanup below still sends
                // an error response.
                success = request.GetPacket(requestJson);
                if (!success)
                {
                    Logger.Instance.Error("Tuneup ScanNow: Failed to GetPacket");
                    goto err;
                }

                // Keep-alive task notifying the control center while the scan is running
                t = new Task(() =>
                {
                    // The packet is built once and written again on each loop pass.
                    GenericPacket kap = new GenericPacket(Tuneup.Type, Tuneup.SubTypeKeepAlive, request.channelid);

                    // WaitOne on the token's WaitHandle returns early when the token is cancelled,
                    // so the loop stops soon after the cancel instead of finishing a full
                    // 30-second wait.
                    while (!token.IsCancellationRequested)
                    {
                        kap.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                        token.WaitHandle.WaitOne(30 * 1000);
                    }
                    return;
                }, token);

                // Started before any account check, so the control center hears from this scan
                // even while the token request waits up to two minutes.
                t.Start();

                // Notify CC that we are about to begin the scan/clean now 
                bool standAlone = (_featureType == Net.FeatureType.TuneupSAFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature);
                // The first status the control center sees is Running with a Pending result and
                // the localized JID_ValidatingAccount message.
                new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_ValidatingAccount"))
                {
                    Status = Status.Running,
                    Result = Result.Pending,
                    VulnerabilityScan = request.VulnerabilityScan,
                    StandAlone = standAlone,
                    DisplayMessage = ResourceMgr.Instance.GetStringValue("JID_ValidatingAccount")
                }.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);
                
                // Check SecureNow state first                                
                if (SecureNowProperties.Cancled)
                {
                    success = false;
                    jidErrMessage = "JID_ScanAborted";
                    goto err;
                }

                // Get a session token
                string tokenStoreKey = standAlone ? GlobalVar.TuneupSARootKey : GlobalVar.TuneupRootKey;
                // Standalone and suite products cache the session token under different registry
                // keys, chosen by the same standAlone flag sent to the native call.
                string sessionTokenFromStore = RegHelper.GetValue(tokenStoreKey, GlobalVar.SessionToken);
                if (!string.IsNullOrEmpty(sessionTokenFromStore))
                {
                    // Try decrypting the token, use it if we successfully decrypt it
                    if (!CryptoHelperOnce.DecryptW(sessionTokenFromStore, out sessionToken) || string.IsNullOrEmpty(sessionToken))
                    {
                        // A token that cannot be decrypted, or decrypts to empty, is dropped so
                        // the code below requests a fresh one.
                        sessionToken = "";
                        Logger.Instance.Error($"Tuneup ScanNow: Failed to decrypt session token:{sessionTokenFromStore}", true);
                    }
                    else
                        Logger.Instance.Trace("Tuneup ScanNow: Will use stored session token.");
                }
                // Runs when there was no cached token or the cached one was unusable.
                if (string.IsNullOrEmpty(sessionToken))
                {
                    // On failure jidErrMessage carries GetSessionToken's resource key, which the
                    // error packet below shows.
                    sessionToken = GetSessionToken(_featureType, out jidErrMessage);
                    if (string.IsNullOrEmpty(sessionToken))
                    {
                        success = false;
                        goto err;
                    }

                    // Only a successfully encrypted, non-empty token is written back; if storing
                    // fails the scan still goes on with the token in memory.
                    sessionTokenFromStore = "";
                    if (CryptoHelperOnce.EncryptW(sessionToken, out sessionTokenFromStore) && !string.IsNullOrEmpty(sessionTokenFromStore))
                    {
                        RegHelper.SetValue(tokenStoreKey, GlobalVar.SessionToken, sessionTokenFromStore);
                        Logger.Instance.Trace("Tuneup ScanNow: session token kept in regsitry.");
                    }
                }

                // After waiting for the GetSessionToken, we may have aborted the scan in which case our job is done already
                if (SecureNowProperties.Cancled)
                {
                    success = false;
                    jidErrMessage = "JID_ScanAborted";
                    goto err;
                }

                // create client first
                success = _createClient();
                if (!success)
                {
                    jidErrMessage = "JID_CreateClientFailed";
                    goto err;
                }

                // Prepare the scan
                TuneupProperties properties = request.GetScanProperties();
                // Copies the properties struct into unmanaged memory for the native call;
                // fDeleteOld is false because the new buffer holds no earlier structure to free.
                buf = Marshal.AllocHGlobal(Marshal.SizeOf(properties));
                Marshal.StructureToPtr(properties, buf, false);
                // StringToHGlobalUni gives null-terminated UTF-16 copies; these, like buf, are
                // freed only after the native call has returned.
                channelIDBuf = Marshal.StringToHGlobalUni(request.channelid);

                // jsonBuf carries the session token string into the native call's sessionToken
                // argument.
                jsonBuf = Marshal.StringToHGlobalUni(sessionToken);

                Logger.Instance.Trace($"Tuneup ScanNow: Starting tuneup scan with channeld: {channelIDBuf} , properties:{NewtonsoftHelper.SerializesObject(properties)}");

                // Publishes a single entry with progress 0 and a start time converted by
                // DateTimeToTimeT, which GetStatistics shows while the scan runs. The cleanup
                // section replaces it with an empty list.
                RunningScansData = new List<RunningScanData>()
                {
                    new RunningScanData()
                    {
                        FeatureType = request.FeatureType,
                        Name = Helper.GetScanDisplayName(request.ScanMode, request.ScanType, request.VulnerabilityScan),
                        ScanID = request.channelid,
                        ScanMode = request.ScanMode,
                        ScanType = request.ScanType,
                        IsVulnerabilityScan = request.VulnerabilityScan,
                        VisibilityType =  TaskVisibilityType.Background,
                        ScanProgress = 0,
                        ScanStartTime = CommonHelper.DateTimeToTimeT(DateTime.Now.ToLocalTime())
                    }
                };

                // Now run the scan
                if (request.ScanMode == TuneupScanMode.Scan)
                {
                    // Blocks this worker task until the native scan returns; its bool result
                    // becomes success.
                    success = Scan(
                            _clientToken
                            , jsonBuf
                            , channelIDBuf
                            , (int)request.ScanType
                            , standAlone
                            , buf);
                }
                else if (request.ScanMode == TuneupScanMode.Clean)
                {
                    // Clean gets exactly the same arguments as Scan.
                    success = Clean(
                            _clientToken
                            , jsonBuf
                            , channelIDBuf
                            , (int)request.ScanType
                            , standAlone
                            , buf);
                }
                else
                {
                    Logger.Instance.Error($"Tuneup ScanNow: - Invalid scan Mode - {request.ScanMode}", true);
                    goto err;
                }

                // In the interim, Scan or Clean may return false and errno set to non-error in the case that the user aborted the scan.  Check for that first, then for true errors
                if (!success)
                {
                    // A false return after CancelScanNow set Cancled, or after OnStop set
                    // _stopped, is reported as an abort rather than a failure.
                    if (SecureNowProperties.Cancled || _stopped)
                    {
                        Logger.Instance.Warn($"Tuneup ScanNow: Aborted or Stopped: {SecureNowProperties.Cancled},{_stopped}.");
                        jidErrMessage = "JID_ScanAborted";
                        goto err;
                    }
                }
                // Any false result that is not an abort is a real failure.
                if (!success)
                {
                    Logger.Instance.Error("Tuneup ScanNow: Scan completed with errors.");
                    jidErrMessage = "JID_ScanFailed";
                    goto err;
                }

                Logger.Instance.Trace("Tuneup ScanNow: Scan completed successfully.");
                success = true;
            }
            catch (Exception e)
            {
                // An exception leaves jidErrMessage as it was; when it is empty the error packet
                // uses JID_InternalError.
                success = false;
                Logger.Instance.Error(@"Tuneup ScanNow Error - " + e.Message);
            }

        // Cleanup point reached on every path, including a normal finish.
        err:

            // Signal the keep-alive task to quit now.
            if (t != null)
            {
                // Cancel first so the keep-alive loop exits, wait up to 5 seconds for it, then
                // dispose. Disposing first would let the task touch a disposed token WaitHandle.
                try { cts?.Cancel(); } catch (Exception) { }
                try { t.Wait(5000); } catch (Exception) { }
                try { cts?.Dispose(); } catch (Exception) { }
                t = null;
            }

            // we are done now
            RunningScansData = new List<RunningScanData>();
            // The shared session is reset here on every outcome, after the native call has
            // returned and before the error report.
            _tuneupSharedSessionData?.Reset();

            // The native call has returned by now, so each buffer can be freed; an IntPtr.Zero
            // buffer was never allocated.
            if (jsonBuf != IntPtr.Zero)
                Marshal.FreeHGlobal(jsonBuf);

            if (channelIDBuf != IntPtr.Zero)
                Marshal.FreeHGlobal(channelIDBuf);

            if (buf != IntPtr.Zero)
                Marshal.FreeHGlobal(buf);

            // Error packet only on failure, and only when the request object exists. An empty
            // jidErrMessage maps to JID_InternalError; otherwise that key is looked up with
            // jidErrMsgParam, and Aborted reflects Cancled.
            if (!success && request != null)
            {
                // send an error packet
                new TuneupScanResponsePacket(request, string.IsNullOrEmpty(jidErrMessage) ? ResourceMgr.Instance.GetStringValue("JID_InternalError") : ResourceMgr.Instance.GetStringValue(jidErrMessage, jidErrMsgParam))
                {
                    StandAlone = (_featureType == Net.FeatureType.TuneupSAFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature),
                    VulnerabilityScan = request.VulnerabilityScan,
                    Aborted = SecureNowProperties.Cancled
                }.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, request.channelid);

                // notify securenow thread of the outcome
                if (request.channelid == Tuneup.SecureNowChannelID)
                {
                    // Lets a SecureNow call blocked in _secureNowThreadFunc continue after this
                    // failure.
                    try
                    {
                        _secureNowEvent?.Set();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(@"Tuneup Scan Now Signal Error - " + e.Message);
                    }
                }
            }
            
            // Runs whenever a token was held, whether it came from the registry or a fresh request
            // and whether the scan succeeded, failed or aborted.
            if (!string.IsNullOrEmpty(sessionToken))
            {
                Logger.Instance.Trace("Tuneup ScanNow: Requesting AMRT to release the token now..");
                // Fire-and-forget request on a new GUID channel; no AsyncData entry is made, so no
                // reply is awaited.
                GenericPacket op = new GenericPacket(
                    Tuneup.Type,
                    Tuneup.SubTypeReleasePCMaticToken,
                    Guid.NewGuid().ToString());
                op.Priority = Priority.High;
                op.AddValue("token", sessionToken);
                var res = op.WriteOnceW(SMQueues.ODListenerQueueName, SMQueues.ODListenerQueueSizeBytes, op.channelid);
                Logger.Instance.Write(res ? LogTag.Trace : LogTag.Error, $"Tuneup ScanNow: Release session token WriteOnceW return code:{res}");
            }
        }
        /// <summary>
        /// Runs SecureNow on the caller's thread. If IsSecured lists Renew, it only reports a renew
        /// failure; otherwise, if FullScan is listed, it builds a full-scan request from stored
        /// policies, passes it to ScanNow and waits on _secureNowEvent without a timeout.
        /// FixAllRunning guards against a second run and is cleared in finally.
        /// </summary>
        private bool _secureNowThreadFunc()
        {
            string channelid = Tuneup.SecureNowChannelID;
            SecureNowPacket secureNowPacket = null;

            // A second call while one is active returns true at once and starts nothing.
            if (SecureNowProperties.FixAllRunning)
            {
                Logger.Instance.Warn("Tuneup SecureNow is already running.");
                return true;
            }

            try
            {
                // _secureNowEvent is created on first use and reused by later runs.
                if (_secureNowEvent == null)
                    _secureNowEvent = new AutoResetEvent(false);

                // Clears any signal left by an earlier run so the wait below waits for this run's
                // scan.
                _secureNowEvent.Reset();

                SecureNowProperties.FixAllRunning = true;
                Logger.Instance.Warn("Tuneup SecureNow - Starting FixNow task...");

                if (channelid == null)
                {
                    Logger.Instance.Error("Tuneup SecureNow - NULL channel ID");
                    throw new ArgumentNullException("ChannelID cannot be null.");
                }

                // Sends its notifications on the fixed SecureNow channel ID for this feature type.
                secureNowPacket = new SecureNowPacket(channelid.ToString(), _featureType);
                var status = IsSecured();

                // Renew is checked before FullScan, so a list holding both reports only the renew
                // failure and runs no scan.
                if (status.RemediationList.Where(kvp => kvp.Key == Net.RemediationCommand.Renew).Any())
                {
                    Logger.Instance.Warn($"{_featureType} SecureNow - Renew Remediation Command");
                    secureNowPacket.NotifyRemediationFailed("JID_FixNowRenewSubscription", Net.RemediationCommand.Renew, false);
                }
                else if (status.RemediationList.Where(kvp => kvp.Key == Net.RemediationCommand.FullScan).Any())
                {
                    Logger.Instance.Trace("Tuneup SecureNow - Attempting to run Scan ...");
                    List<string> policies = null;
                    // The policy follows the feature type; any other feature type leaves policies
                    // null and is reported as JID_FixNowInternalError.
                    if (_featureType == Net.FeatureType.VulnerabilityFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature)
                    {
                        policies = GetPolicies(new List<string> { Tuneup.SubTypeVulnerabilityPolicy });
                    }
                    else if (_featureType == Net.FeatureType.TuneupFeature || _featureType == Net.FeatureType.TuneupSAFeature)
                    {
                        policies = GetPolicies(new List<string> { Tuneup.SubTypeTuneupPolicy });
                    }

                    if (policies == null)
                    {
                        Logger.Instance.Error($"Tuneup.OnSchedulerNotify - Failed to retrieve tuneup policies, {_featureType}.");
                        secureNowPacket.NotifyRemediationFailed("JID_FixNowInternalError", Net.RemediationCommand.FullScan, false);
                    }
                    else
                    {
                        // The default properties remain if the feature type matches neither
                        // branch; that case is only logged.
                        TuneupProperties properties = default(TuneupProperties);
                        TuneupScanRequestPacket op = new TuneupScanRequestPacket(channelid);
                        if (_featureType == Net.FeatureType.TuneupFeature || _featureType == Net.FeatureType.TuneupSAFeature)
                        {
                            properties = TuneupPolicyPacket.GetTuneupScanProperties(policies);
                            op.SetScanProperties(properties);
                        }
                        else if (_featureType == Net.FeatureType.VulnerabilityFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature)
                        {
                            properties = TuneupPolicyPacket.GetVulnerabilityScanProperties(policies);
                            op.SetScanProperties(properties);
                            op.VulnerabilityScan = true;
                        }
                        else
                            Logger.Instance.Error($"Tuneup SecureNow - Unsupported feature type {_featureType}");

                        op.ScanType = TuneupScanType.Full;    // always full scomn for securenow comands

                        // SecureNow always performs clean in a free suite (zero size options)
                        if (_featureType == Net.FeatureType.TuneupFeature)
                            op.ScanMode = SuiteTypeMgr.Instance.HasPremium ? TuneupScanMode.Scan : TuneupScanMode.Clean;
                        else
                            op.ScanMode = TuneupScanMode.Clean;

                        // ScanNow returns true when it starts a scan task and also when its
                        // rejection response was handled; for this channel _sendScanNowResponse
                        // sets _secureNowEvent when it writes a response.
                        if (ScanNow(channelid, op.ToJson()))
                        {
                            Logger.Instance.Trace("Tuneup SecureNow - Will wait for Full Scan to compelte.");
                            // Infinite timeout: the thread stays here until _secureNowEvent is
                            // set.
                            _secureNowEvent.WaitOne(-1);
                            Logger.Instance.Trace("Tuneup SecureNow - Full Scan completed.");
                        }
                        else
                        {
                            Logger.Instance.Error("Tuneup SecureNow - Will not wait for Full Scan to complete.");
                        }

                    }
                }

                // Reports a status change after either branch, including when nothing was run.
                _onSecureStatusChange("_secureNowThreadFunc", false, false, false);
                Logger.Instance.Warn("Tuneup SecureNow - FixNow task completed.");
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - " + e.Message);
            }
            finally
            {
                // Cleared on every exit, including exceptions, so a later SecureNow can run.
                SecureNowProperties.FixAllRunning = false;
            }
            return false;
        }
        /// <summary>
        /// Sets Cancled before anything else, so the checks in _scanNow abort a scan that has not
        /// reached the native call yet, even when no client exists. It returns the native
        /// CancelScan result, or false when there is no client.
        /// </summary>
        public override bool CancelScanNow(string channelid)
        {
            IntPtr channelIDBuf = IntPtr.Zero;
            bool ret = false;

            SecureNowProperties.Cancled = true;

            if (_clientToken == IntPtr.Zero)
            {
                Logger.Instance.Error("Tuneup CancelScanNow - Cannot cancel scan '" + channelid + "' since client's pointer is null.");
            }
            else
            {
                // The channel ID copy lives only for the CancelScan call and is freed just below.
                channelIDBuf = Marshal.StringToHGlobalUni(channelid);
                ret = CancelScan(_clientToken, channelIDBuf);
            }

            if (channelIDBuf != IntPtr.Zero)
                Marshal.FreeHGlobal(channelIDBuf);

            return ret;
        }
        public override bool CancelUpdateNow(string channelid)
        {
            throw new NotImplementedException();
        }

        public override bool Configure(string data)
        {
            throw new NotImplementedException();
        }

        public override string GetProperties(bool refresh)
        {
            throw new NotImplementedException();
        }

        public override string GetDescription()
        {
            return GlobalVar.BRAND_NAME_NO_SPACES + "-TuneupFeature";
        }

        public override List<string> GetHistoryRecords(string data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the stored report for the given channel from TuneupDAL.
        /// </summary>
        public override List<string> GetScanReport(string channelid)
        {
            return TuneupDAL.GetScanReport(channelid);
        }

        public override List<string> GetInSecuredItems(string data)
        {
            throw new NotImplementedException();
        }

        public override DateTime GetLastSecureTime()
        {
            return _getLastSecureTime(GlobalVar.TuneupRootKey);
        }

        public override DateTime GetLastUpdateTime()
        {
            return _getLastUpdateTime(GlobalVar.TuneupRootKey);
        }

        /// <summary>
        /// Returns one JSON string for each requested item, or all four when requestedPolicies is
        /// null, in the fixed order tuneup policy, vulnerability policy, tuneup scheduler,
        /// vulnerability scheduler. A list naming only SubTypeTuneupPolicy yields one element;
        /// names not listed here yield an empty list, never null. lock(this) keeps this from
        /// interleaving with SetPolicies.
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            lock (this)
            {
                List<string> ret = new List<string>();

                if (requestedPolicies == null || requestedPolicies.Contains(Tuneup.SubTypeTuneupPolicy))
                {
                    // tuneup policy
                    GenericPacket sp = new GenericPacket(Tuneup.Type, Tuneup.SubTypeTuneupPolicy, Tuneup.TuneupPoliciesChannelID);
                    // The stored policy is packed under its subtype name, the same key SetPolicies
                    // reads with GetStored.
                    sp.Store(Tuneup.SubTypeTuneupPolicy, TuneupPolicyPacket.LoadTuneupPolicy(_productType));
                    ret.Add(sp.ToJson());
                }

                if (requestedPolicies == null || requestedPolicies.Contains(Tuneup.SubTypeVulnerabilityPolicy))
                {
                    // vulnerability policy
                    GenericPacket vp = new GenericPacket(Tuneup.Type, Tuneup.SubTypeVulnerabilityPolicy, Tuneup.TuneupPoliciesChannelID);
                    vp.Store(Tuneup.SubTypeVulnerabilityPolicy, TuneupPolicyPacket.LoadVulnerabilityPolicy(_productType));                    
                    ret.Add(vp.ToJson());
                }

                // tuneup scheduler
                if (requestedPolicies == null || requestedPolicies.Contains(Tuneup.SubTypeTuneupScheduler))
                {
                    // Scheduler task IDs differ between suite and standalone products.
                    ret.Add(TaskSchedularSetting.GetTaskJsonByID(_productType == Net.ProductType.SuiteProduct ? Schedular.TuneupScheduledID : Schedular.TuneupSAScheduledID));
                }

                // vulnerability scheduler
                if (requestedPolicies == null || requestedPolicies.Contains(Tuneup.SubTypeVulnerabilityScheduler))
                {
                    ret.Add(TaskSchedularSetting.GetTaskJsonByID(_productType == Net.ProductType.SuiteProduct ? Schedular.VulnerabilityScheduledID : Schedular.VulnerabilitySAScheduledID));
                }

                return ret;
            }
        }

        public override string GetProtectionStatus()
        {
            throw new NotImplementedException();
        }

        public override string GetSecuredProtectionStatus()
        {
            return Protection.Off;
        }

        /// <summary>
        /// Vulnerability features read the vulnerability full report; every other feature type
        /// reads the tuneup one.
        /// </summary>
        public override List<string> GetFullReport(string data)
        {
            if(_featureType == Net.FeatureType.VulnerabilityFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature)
                return TuneupDAL.GetVulnerabilityFullReport(data);
            return TuneupDAL.GetFullReport(data);
        }

        /// <summary>
        /// For vulnerability features data is a VulnerabilityReportFilter. SupportedApps returns
        /// one serialized list, VulnerableApplicationsTable queries by LastDays passed as a string,
        /// and any other DesiredReport returns an empty list; other features pass data straight to
        /// TuneupDAL.
        /// </summary>
        public override List<string> GetQuickReport(string data)
        {
            if (_featureType == Net.FeatureType.VulnerabilityFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature)
            {
                VulnerabilityReportFilter vReportFilter = NewtonsoftHelper.DeserializeObject<VulnerabilityReportFilter>(data);
                if (vReportFilter.DesiredReport == VulnerabilityQuickReportType.SupportedApps)
                {
                    return new List<string>() { NewtonsoftHelper.SerializesObject(TuneupReporter.GetSupportedVulnerabilityApps()) };
                }
                else if (vReportFilter.DesiredReport == VulnerabilityQuickReportType.VulnerableApplicationsTable)
                {
                    return TuneupDAL.GetVulnerabilityQuickReport(vReportFilter.LastDays.ToString());
                }
                return new List<string>() { };
            }
            return TuneupDAL.GetQuickReport(data);
        }

        /// <summary>
        /// Runs the checks in order: product support, entitlement, activation, then the premium
        /// Clean rule. The first failure returns false with a localized reason. data is null for
        /// scheduler and tip checks, and a serialized scan request from ScanNow, whose ScanMode
        /// picks the wording and the Clean rule; an exception returns false.
        /// </summary>
        public override bool IsEntitled(string data, out string reason)
        {
            reason = string.Empty;
            TuneupScanResponsePacket packet = null;
            try
            {
                // only standalone and full-suite support tuneup feature
                if ((_productType == Net.ProductType.SuiteProduct && !SuiteTypeMgr.Instance.HasSuiteTuneupFeature) ||
                    (_productType == Net.ProductType.TuneupStandAloneProduct && !SuiteTypeMgr.Instance.HasStandAloneTuneup))
                {
                    // Suite products need the suite tuneup feature and standalone tuneup products
                    // need the standalone one; other product types pass this check.
                    Logger.Instance.Error("Tuneup Not Entitled : Suite type not supported.");
                    reason = ResourceMgr.Instance.GetStringValue("JID_NotEntitled");
                    return false;
                }

                // Null data is sent as "Anonymous"; the reason that comes back is a resource key,
                // localized on the next line.
                if (!EntitlementMgr.IsEntitled(_productType, _entitlementComp, data == null ? "Anonymous" : data, false, out reason))
                {
                    Logger.Instance.Error("Tuneup Not Entitled : " + reason);
                    reason = ResourceMgr.Instance.GetStringValue(reason);
                    return false;
                }

                if (!string.IsNullOrEmpty(data))
                {
                    // Parsed as a TuneupScanResponsePacket only to read ScanMode; without data,
                    // packet stays null.
                    packet = NewtonsoftHelper.DeserializeObject<TuneupScanResponsePacket>(data);
                }
                
                if (!EntitlementMgr.IsProductActivated(_productType))
                {
                    Logger.Instance.Error("Tuneup Not Entitled : IsActivated = false.");
                    if (packet != null)
                    {
                        // A premium suite gets JID_EntActivateToTuneupScan, a Clean request gets
                        // JID_EntActivateToTuneup, and any other request gets the Scan wording;
                        // without a packet the Clean wording is used.
                        if (_productType == Net.ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasPremium)
                            reason = ResourceMgr.Instance.GetStringValue("JID_EntActivateToTuneupScan");
                        else if(packet.ScanMode == TuneupScanMode.Clean)
                            reason = ResourceMgr.Instance.GetStringValue("JID_EntActivateToTuneup");
                        else
                            reason = ResourceMgr.Instance.GetStringValue("JID_EntActivateToTuneupScan");
                    }
                    else
                        reason = ResourceMgr.Instance.GetStringValue("JID_EntActivateToTuneup");

                    return false;
                }

                // Clean must be entitled for suite premium
                if (packet != null && _productType == Net.ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasPremium &&
                    packet.ScanMode == TuneupScanMode.Clean && !EntitlementMgr.IsActivated(_productType, _entitlementComp))
                {
                    // Reached only for a Clean request on a premium suite whose entitlement
                    // component is not activated.
                    Logger.Instance.Error("Tuneup Clean Not Entitled : Premium suite type is not allowed for Clean.");
                    reason = ResourceMgr.Instance.GetStringValue("JID_NotEntitled");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(@"Error - " + e.Message);
            }

            return false;
        }

        public override bool OnEntitlementStatusChange()
        {
            return true;
        }

        public override bool OnSettingsChange()
        {
            return true;
        }

        public override bool IsInstalled()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds Renew only when the expiration lookup succeeds, the subscription is alerted and the
        /// days left are at or below the configured threshold. GetWarnings covers the days above
        /// it: with a threshold of 3, 2 days left adds Renew here while 10 days left becomes a
        /// near-expiration notice there.
        /// </summary>
        public override FeatureStatus IsSecured()
        {

            FeatureStatus retVal = new FeatureStatus(_featureType);
            try
            {
                retVal.SecureNowIsRunning = SecureNowProperties.Running;

                // renew
                // Subscription near expiration
                int numDays;
                bool alerted;
                if (EntitlementMgr.GetDaysToExpiration(_productType, _entitlementComp, out numDays, out alerted) && alerted && numDays <= LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity)
                {
                    Logger.Instance.Warn($"{_featureType}.IsSecured - Will set remediation with 'renew' since license has expired or near expiration, days to expiration:{numDays}, alerted:{alerted}");
                    retVal.Add(Net.RemediationCommand.Renew);
                    retVal.DaysToExpiration = numDays;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception - ", e);
            }

            // Removes duplicate remediation entries before the status is logged and returned.
            retVal.Distinct();
            LogIT(GetType(), retVal);
            return retVal;
        }

        /// <summary>
        /// Fills statistics only for the Device type; any other type returns an empty
        /// FeatureStatistics. A disabled feature gets the status FeatureStatus(true,
        /// UnknownFeature) and no overview data, and exceptions are logged and return what was
        /// filled so far.
        /// </summary>
        public override FeatureStatistics GetStatistics(string type, string data)
        {
            FeatureStatistics featureStatistics = new FeatureStatistics();
            try
            {
                if (type == GlobalVar.Device)
                {
                    featureStatistics.Type = _featureType;
                    featureStatistics.LastUpdateTime = DateTime.MinValue;
                    featureStatistics.LastSecureTime = CommonHelper.GetFeatureActionTimeInUTC(GetLastSecureTime());
                    featureStatistics.Status = IsSecured();
                    if (IsDisabled())
                    {
                        featureStatistics.Status = new FeatureStatus(true, Net.FeatureType.UnknownFeature);
                    }
                    else
                    {
                        // update overview
                        Dictionary<string, string> overviewData = new Dictionary<string, string>();
                        overviewData[GlobalVar.OverviewPagesAttributes.isSecured] = featureStatistics.Status.IsSecured ? @"True" : @"False";
                        // The running-scan snapshot is included only while _scanNow has published
                        // an entry.
                        if (RunningScansData.Count > 0)
                        {
                            overviewData[GlobalVar.OverviewPagesAttributes.runningScansSnapshot] = NewtonsoftHelper.SerializesObject(this.RunningScansData);
                        }
                        overviewData[GlobalVar.OverviewPagesAttributes.lastScheduledScan] = "2 days ago";
                        overviewData[GlobalVar.OverviewPagesAttributes.nextScheduledScan] = "Sunday, March 30 at 6:00 AM";
                        // Issue counts for GlobalVar.ROIPeriod come from the stored scan results.
                        overviewData[GlobalVar.OverviewPagesAttributes.Performance.issuesDetected] = TuneupDAL.GetROIReported(GlobalVar.ROIPeriod).ToString();
                        overviewData[GlobalVar.OverviewPagesAttributes.Performance.issuesFixed] = TuneupDAL.GetROIFixed(GlobalVar.ROIPeriod).ToString();

                        // A time that has never happened gives the localized JID_NeverScanned text
                        // instead of a relative time.
                        DateTime timeref = GetLastOnDEmandScanTime(GlobalVar.TuneupRootKey);
                        if (!CommonHelper.HasNeverHappened(timeref))
                        {
                            overviewData[GlobalVar.OverviewPagesAttributes.lastOnDemandScan] = OMCommon.TimeAgoEx(timeref);
                        }
                        else
                        {
                            overviewData[GlobalVar.OverviewPagesAttributes.lastOnDemandScan] = ResourceMgr.Instance.GetStringValue("JID_NeverScanned");
                        }

                        List<ReportLineNotificationCenter> notificationsCenter = _getStatsCommon(featureStatistics);

                        // Notification lines are added only when there is at least one.
                        if (notificationsCenter != null && notificationsCenter.Count > 0)
                        {
                            overviewData[GlobalVar.OverviewPagesAttributes.reportLineNotificationCenter] = NewtonsoftHelper.SerializesObject(notificationsCenter);
                        }

                        // The overview is a single serialized dictionary wrapped in a one-element
                        // list.
                        featureStatistics.OverviewData = new List<string>()
                    {
                        NewtonsoftHelper.SerializesObject(overviewData)
                    };
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("TuneupFeature.GetStatistics Error - " + e.Message);
            }
            return featureStatistics;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        /// <summary>
        /// Acts only on the callback for this product's own tuneup task ID and does nothing on AV
        /// test builds. It checks entitlement with null data, then starts a quick,
        /// non-vulnerability scan on ScanNowChannelID; exceptions are logged.
        /// </summary>
        public override void OnSchedulerNotify(RunTaskArgs args)
        {
            string id = _productType == Net.ProductType.SuiteProduct ? Schedular.TuneupScheduledID : Schedular.TuneupSAScheduledID;

            if (args.CBType == CBType.SendTaskScheduler && args.Id == id)
            {
                try
                {
                    if (!LocalConfig.Instance.IsAVTestsBuild())
                    {
                        string jidErrMessage = string.Empty;
                        if (IsEntitled(null, out jidErrMessage))
                        {
                            // Only the tuneup policy is requested, since both the scan properties
                            // and the scan mode come from it.
                            List<string> policies = GetPolicies(new List<string> { Tuneup.SubTypeTuneupPolicy });
                            if (policies == null)
                            {
                                Logger.Instance.Error("Tuneup.OnSchedulerNotify - Failed to retrieve tuneup policies.");
                                return;
                            }
                            TuneupProperties properties = TuneupPolicyPacket.GetTuneupScanProperties(policies);
                            TuneupPolicy policy = TuneupPolicyPacket.GetTuneupPolicy(policies);

                            TuneupScanRequestPacket op = new TuneupScanRequestPacket(Tuneup.ScanNowChannelID);
                            op.SetScanProperties(properties);
                            // Always runs a quick scan
                            op.ScanType = TuneupScanType.Quick;
                            op.TaskID = args.Id;
                            // never run vuln scans via scheduler.
                            op.VulnerabilityScan = false;

                            op.FeatureType = _featureType;
                            // A premium Tuneup suite only scans on schedule; other cases use the
                            // mode stored in the policy.
                            if (_featureType == Net.FeatureType.TuneupFeature)
                                op.ScanMode = SuiteTypeMgr.Instance.HasPremium ? TuneupScanMode.Scan : policy.ScanMode;
                            else
                                op.ScanMode = policy.ScanMode;

                            // The result is ignored; when ScanNow rejects the request it sends the
                            // response to the control center itself.
                            ScanNow(Tuneup.ScanNowChannelID, op.ToJson());
                        }
                        else
                        {
                            Logger.Instance.Warn("Tuneup.OnSchedulerNotify - Rejected: " + jidErrMessage);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Tuneup.OnSchedulerNotify Error - " + e.Message);
                }
            }
        }

        public override bool IsUpToDate()
        {
            return true;
        }

        public override bool DeleteInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        public override bool RestoreInSecuredItems(List<string> IDs, string data)
        {
            throw new NotSupportedException();
        }

        public override bool OnEarlyResume()
        {
            return true;
        }

        public override bool OnResume()
        {
            return true;
        }

        /// <summary>
        /// privateData is cast to TuneupSharedSessionData, so another type throws
        /// InvalidCastException; ScanNow needs the non-null object this sets. It also writes the
        /// default policies, the default scheduled task and the scan interval that GetWarnings
        /// uses.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            _entitlementComp = EntitlementComp.PT;
            _tuneupSharedSessionData = (TuneupSharedSessionData)privateData;

            TuneupPolicyPacket.CreateDefaultTuneupPolicy(_productType);
            TuneupPolicyPacket.CreateDefaultVulnerabilityPolicy(_productType);
            _createDefaultScheduledTask();
            _scanFixIntervalDays = Tuneup.ScanFixIntervalDays;
            return true;
        }

        /// <summary>
        /// Runs once: later calls see _stopped and return. It cancels a running scan, adds
        /// _scanTask to the caller's tasks when the cancel succeeds, then destroys the client under
        /// lock. It returns true even when an exception is logged.
        /// </summary>
        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                // if _stopped is already true, we did this already, return now.
                if (_stopped)
                    return true;

                // Set before cancelling, so a scan that returns false after this is reported by
                // _scanNow as stopped rather than failed.
                _stopped = true;

                if (_clientToken != IntPtr.Zero)
                {
                    // Cancels only when the shared session names a channel and a scan task exists;
                    // otherwise there is nothing running to cancel.
                    if (!string.IsNullOrEmpty(_tuneupSharedSessionData?.ChannelID) && _scanTask != null)
                    {
                        IntPtr channelIDBuf = Marshal.StringToHGlobalUni(_tuneupSharedSessionData?.ChannelID);
                        Logger.Instance.Warn("Tuneup OnStop - will stop running scan thread...");
                        // The task is handed over only when CancelScan returns true.
                        if (_scanTask != null && CancelScan(_clientToken, channelIDBuf))
                        {
                            tasks?.Add(_scanTask);
                        }

                        if (channelIDBuf != IntPtr.Zero)
                            Marshal.FreeHGlobal(channelIDBuf);
                    }
                }

                lock (this)
                {
                    if (_clientToken != IntPtr.Zero)
                    {
                        // Destroyed under the same lock _createClient uses, and _clientToken is
                        // zeroed so a later _createClient makes a new client.
                        DestroyClient(_clientToken);
                        _clientToken = IntPtr.Zero;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(@"Tuneup Stop Error - " + e.Message);
            }
            return true;
        }

        public override bool OnSuspend()
        {
            return true;
        }

        public override bool ResumeScanNow(string channelid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Checks the data, channel ID, scan type and entitlement, then claims the shared session
        /// under lock and starts _scanNow on a new task. Each rejection sends a response through
        /// _sendScanNowResponse and returns its result, so true means either a scan was started or
        /// a rejection was handled. Only an exception returns false.
        /// </summary>
        public override bool ScanNow(string channelid, string data)
        {
            try
            {
                TuneupScanRequestPacket request = null;

                if (string.IsNullOrEmpty(data))
                {
                    Logger.Instance.Error($"IsNullOrEmpty data.");
                    // request is still null here, so the response is built without a request and
                    // VulnerabilityScan falls back to false.
                    return _sendScanNowResponse(channelid, request, new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError")));
                }

                request = new TuneupScanRequestPacket(channelid);
                if (!request.GetPacket(data))
                {
                    Logger.Instance.Error("Failed to GetPacket from: " + data);
                    return _sendScanNowResponse(channelid, request, new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError")));
                }
                // The channel ID is checked after parsing, so this response can still carry the
                // parsed request's fields.
                if (string.IsNullOrEmpty(channelid))
                {
                    Logger.Instance.Error($"IsNullOrEmpty channelid.");
                    return _sendScanNowResponse(channelid, request, new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError")));
                }

                // Validate inputs
                if (request.ScanType == TuneupScanType.Invalid)
                {
                    Logger.Instance.Error($"_scanNowFailed TuneupScanType.Invalid is not allowed.");
                    return _sendScanNowResponse(channelid, request, new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_InternalError")));
                }

                // Do we have the correct entitlement
                string jidErrMessage = string.Empty;
                // The request is serialized so IsEntitled can read its ScanMode.
                if (!IsEntitled(NewtonsoftHelper.SerializesObject(request), out jidErrMessage))
                {
                    return _sendScanNowResponse(channelid, request, new TuneupScanResponsePacket(request, jidErrMessage)
                    {
                        NotEntitled = true
                    });
                }

                // serialize scan now to make sure only on scan is running at a given point
                lock (this)
                {
                    // The busy check and the claim of ChannelID below happen inside one
                    // lock(this), so two concurrent calls cannot both start a scan.
                    if (!string.IsNullOrEmpty(_tuneupSharedSessionData?.ChannelID))
                    {
                        Logger.Instance.Warn("Tuneup Scan Now - Another scan is already running: " + _tuneupSharedSessionData?.ChannelID);
                        TuneupScanResponsePacket response = null;
                        // For the SecureNow channel, response stays null, and _sendScanNowResponse
                        // returns true without writing anything.
                        if (channelid != Tuneup.SecureNowChannelID)
                        {
                            response = new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_AnotherTuneupScanRunning"));
                            string param = string.Empty;
                            if (_tuneupSharedSessionData?.CurrentScanReqeust != null)
                            {
                                // A vulnerability scan blocks a tuneup request and the other way
                                // round, each with its own message and no extra details.
                                if (_tuneupSharedSessionData.CurrentScanReqeust.VulnerabilityScan && !request.VulnerabilityScan)
                                {
                                    response.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_VulnerabilityScanRunning");
                                    return _sendScanNowResponse(channelid, request, response);
                                }
                                if (!_tuneupSharedSessionData.CurrentScanReqeust.VulnerabilityScan && request.VulnerabilityScan)
                                {
                                    response.ErrorMessage = ResourceMgr.Instance.GetStringValue("JID_TuneupScanRunning");
                                    return _sendScanNowResponse(channelid, request, response);
                                }
                                // For the same kind of scan, the response names the owning feature
                                // and the running channel.
                                response.ScanOwnerFeature = _tuneupSharedSessionData?.ScanOwnerFeature.ToString();
                                response.OtherChannelID = _tuneupSharedSessionData?.ChannelID;

                                // runningScanMode is 2 for a running Clean and 1 otherwise, and
                                // param picks the wording by Full against other scan types and
                                // vulnerability against performance. A running quick tuneup clean
                                // gives 2 and JID_RunningScheduledPerformanceScan.
                                if (_tuneupSharedSessionData?.CurrentScanReqeust.ScanType == TuneupScanType.Full)
                                {
                                    if (_tuneupSharedSessionData.CurrentScanReqeust.VulnerabilityScan)
                                    {
                                        if (_tuneupSharedSessionData?.CurrentScanReqeust.ScanMode == TuneupScanMode.Clean)
                                        {
                                            response.AddIntValue("runningScanMode", 2);
                                            param = "JID_RunningVulnerabilityScan";
                                        }
                                        else
                                        {
                                            response.AddIntValue("runningScanMode", 1);
                                            param = "JID_RunningVulnerabilityScan";
                                        }
                                    }
                                    else
                                    {
                                        if (_tuneupSharedSessionData?.CurrentScanReqeust.ScanMode == TuneupScanMode.Clean)
                                        {
                                            response.AddIntValue("runningScanMode", 2);
                                            param = "JID_RunningPerformanceScan";
                                        }
                                        else
                                        {
                                            response.AddIntValue("runningScanMode", 1);
                                            param = "JID_RunningPerformanceScan";
                                        }
                                    }
                                }
                                else
                                {
                                    if (_tuneupSharedSessionData.CurrentScanReqeust.VulnerabilityScan)
                                    {
                                        if (_tuneupSharedSessionData.CurrentScanReqeust.ScanMode == TuneupScanMode.Clean)
                                        {
                                            response.AddIntValue("runningScanMode", 2);
                                            param = "JID_RunningScheduledVulnerabilityScan";
                                        }
                                        else
                                        {
                                            response.AddIntValue("runningScanMode", 1);
                                            param = "JID_RunningScheduledVulnerabilityScan";
                                        }
                                    }
                                    else
                                    {
                                        if (_tuneupSharedSessionData.CurrentScanReqeust.ScanMode == TuneupScanMode.Clean)
                                        {
                                            response.AddIntValue("runningScanMode", 2);
                                            param = "JID_RunningScheduledPerformanceScan";
                                        }
                                        else
                                        {
                                            response.AddIntValue("runningScanMode", 1);
                                            param = "JID_RunningScheduledPerformanceScan";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a stored current request, the generic feature name is
                                // used.
                                param = "JID_TuneupFeature";
                            }
                            string paramValue = ResourceMgr.Instance.GetStringValue(param);
                            if (!string.IsNullOrEmpty(paramValue))
                            {
                                try
                                {
                                    // Capitalizes the first character; any failure keeps the text
                                    // as it was.
                                    paramValue = char.ToUpper(paramValue.ElementAt(0)) + paramValue.Substring(1);
                                }
                                catch { }
                            }

                            // string.Format puts the capitalized name into the
                            // JID_AnotherTuneupScanRunning template, replacing the plain text set
                            // when the response was created.
                            response.ErrorMessage = string.Format(ResourceMgr.Instance.GetStringValue("JID_AnotherTuneupScanRunning"), paramValue);
                        }
                        return _sendScanNowResponse(channelid, request, response);
                    }

                    // Abort if we are being told to only coalesce.
                    if (request.HookToExistingScanOnly)
                    {
                        // A request that only wanted to attach to a running scan stops here,
                        // because the busy check above found none.
                        return _sendScanNowResponse(channelid, request, new TuneupScanResponsePacket(request, ResourceMgr.Instance.GetStringValue("JID_RequestedScanNoLongerRunning2")));
                    }

                    // Claims the session while still holding the lock; _scanNow's cleanup resets
                    // the shared session when the scan ends.
                    _tuneupSharedSessionData.ChannelID = channelid;
                }

                // careful not to modify the object pointed to by request above since it may have various fields of interest for logging purposes
                TuneupScanRequestPacket requestRePacket = new TuneupScanRequestPacket(channelid);
                // A second parse gives the session and the worker task their own packet object.
                requestRePacket.GetPacket(data);
                _tuneupSharedSessionData.CurrentScanReqeust = requestRePacket;
                _tuneupSharedSessionData.ScanOwnerFeature = _featureType;

                // push event early
                try
                {
                    // Picks the started event from the vulnerability flag, Quick against any other
                    // scan type, and Scan against any other mode, which is treated as Clean.
                    string jid = "";
                    EventFeatureID feature = EventFeatureID.Unknown;
                    if (request.VulnerabilityScan)
                    {
                        feature = EventFeatureID.Vulnerability;
                        if (request.ScanType != TuneupScanType.Quick)
                        {
                            jid = request.ScanMode == TuneupScanMode.Scan ? VulnerabilityEvent.VulnerabilityStartedScan.ToString() : VulnerabilityEvent.VulnerabilityStartedClean.ToString();
                        }
                        else
                        {
                            jid = request.ScanMode == TuneupScanMode.Scan ? VulnerabilityEvent.VulnerabilityStartedQuickScan.ToString() : VulnerabilityEvent.VulnerabilityStartedQuickClean.ToString();
                        }
                    }
                    else
                    {
                        feature = EventFeatureID.Performance;
                        if (request.ScanType != TuneupScanType.Quick)
                        {
                            jid = request.ScanMode == TuneupScanMode.Scan ? PerformanceEvent.PerformanceStartedFullScan.ToString() : PerformanceEvent.PerformanceStartedFullClean.ToString();
                        }
                        else
                        {
                            jid = request.ScanMode == TuneupScanMode.Scan ? PerformanceEvent.PerformanceStartedQuickScan.ToString() : PerformanceEvent.PerformanceStartedQuickClean.ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(jid) && feature != EventFeatureID.Unknown)
                    {
                        // Failures while pushing the event are swallowed, so telemetry problems
                        // cannot stop the scan.
                        EventsMgr2.PushProductEvent(_productType, EventComponentID.General, feature, jid);
                    }
                }
                catch { }

                // The task gets the re-serialized packet, so _scanNow parses its own copy on the
                // worker thread.
                _scanTask = new Task(() =>
                {
                    _scanNow(requestRePacket.ToJson());
                });
                _scanTask.Start();
                // True means the scan task was started, not that the scan finished.
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(@"Tuneup ScanNow Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes a rejection response to the control center and returns the write result; a null
        /// response returns true with nothing written and nothing signalled. Every response is
        /// logged as an error, and for the SecureNow channel the waiting SecureNow thread is
        /// released.
        /// </summary>
        private bool _sendScanNowResponse(string channelid, TuneupScanRequestPacket request, TuneupScanResponsePacket response)
        {
            if (response == null)
                return true;

            Logger.Instance.Error("Tuneup Scan Now Error - " + response.ErrorMessage);
            // A null request, as after empty data, leaves VulnerabilityScan false.
            response.VulnerabilityScan = request?.VulnerabilityScan ?? false;
            response.StandAlone = (_featureType == Net.FeatureType.TuneupSAFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature);
            bool ret = response.WriteOnceW(SMQueues.ControlCenterHighQueueName, SMQueues.ControlCenterHighQueueSizeBytes, channelid);

            // notify securenow thread of the outcome
            if (channelid == Tuneup.SecureNowChannelID)
            {
                try
                {
                    // Sets the event after the write, so SecureNow resumes with the response
                    // already queued.
                    _secureNowEvent?.Set();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Tuneup Scan Now Signal Error - " + e.Message);
                }
            }
            return ret;
        }

        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            throw new NotImplementedException();
        }

        public override bool SetScanActions(string channelid, string data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Synchronous: the caller blocks for the whole SecureNow run, including the scan wait.
        /// </summary>
        public override bool SecureNow()
        {
            return _secureNowThreadFunc();
        }

        /// <summary>
        /// Applies each policy packet under lock(this). A notification snapshot is saved and
        /// skipped; policy packets are saved with their notes pushed as events; scheduler packets
        /// are saved with enable and disable telemetry. The result is the AND of every save, so an
        /// empty list returns true, and a null list throws from the foreach.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {
            bool ret = true;
            lock (this)
            {
                foreach (string op in policies)
                {
                    if (GenericPacket.IsSubType(op, Protocol.ControlCenter.SubTypeNotificationsSnapshot))
                    {
                        NotificationCenterPacket packet = new NotificationCenterPacket(op);
                        NotificationCenter.Instance.Save(_productType, packet.NotificationCenterSnapshot, false);
                        // continue skips the policy and scheduler checks for a snapshot packet.
                        continue;
                    }

                    if (GenericPacket.IsSubType(op, Tuneup.SubTypeTuneupPolicy))
                    {
                        string note;
                        // A non-empty note from the save is pushed as a Performance event.
                        ret &= TuneupPolicyPacket.SaveTuneupPolicy(_productType, GenericPacket.GetStored(Tuneup.SubTypeTuneupPolicy, op), out note);
                        if (!string.IsNullOrEmpty(note))
                        {
                            EventsMgr2.PushProductEvent(_productType, EventComponentID.General, EventFeatureID.Performance, note);
                        }
                    }
                    else if (GenericPacket.IsSubType(op, Tuneup.SubTypeVulnerabilityPolicy))
                    {
                        string note;
                        // Same as the tuneup branch, but notes go out as Vulnerability events.
                        ret &= TuneupPolicyPacket.SaveVulnerabilityPolicy(_productType, GenericPacket.GetStored(Tuneup.SubTypeVulnerabilityPolicy, op), out note);
                        if (!string.IsNullOrEmpty(note))
                        {
                            EventsMgr2.PushProductEvent(_productType, EventComponentID.General, EventFeatureID.Vulnerability, note);
                        }
                    }

                    // Checked separately from the policy branch above, so a packet could match
                    // both.
                    if (GenericPacket.IsSubType(op, Tuneup.SubTypeTuneupScheduler))
                    {
                        TaskSchedularSetting tts = new TaskSchedularSetting(
                                    Tuneup.Type,
                                    Tuneup.SubTypeTuneupScheduler,
                                    Tuneup.TuneupPoliciesChannelID);
                        tts.GetPacket(op);
                        // create telemetry response
                        try
                        {
                            // The first time, the stored task's state is the baseline. For
                            // example, stored Off and incoming On pushes UserEnabledSchedular; On
                            // is then remembered, so another On packet pushes nothing.
                            if (_schedularEnabledBefore == null)
                                _schedularEnabledBefore = TaskSchedularSetting.IsEnabled(tts.TaskID);
                            string schedularEnabledNow = tts.Enabled;
                            if (_schedularEnabledBefore == Protection.Off && schedularEnabledNow == Protection.On)
                            {
                                EventsMgr2.PushProductEvent(_productType, EventComponentID.General, EventFeatureID.Performance, PerformanceEvent.UserEnabledSchedular.ToString());
                            }
                            if (_schedularEnabledBefore == Protection.On && schedularEnabledNow == Protection.Off)
                            {
                                EventsMgr2.PushProductEvent(_productType, EventComponentID.General, EventFeatureID.Performance, PerformanceEvent.UserDisabledSchedular.ToString());
                            }

                            _schedularEnabledBefore = schedularEnabledNow;
                        }
                        catch { }
                        // Saved after the telemetry block, so a telemetry failure does not stop
                        // the save.
                        ret &= tts.Save(tts.TaskID);
                    }
                    else if (GenericPacket.IsSubType(op, Tuneup.SubTypeVulnerabilityScheduler))
                    {
                        TaskSchedularSetting tts = new TaskSchedularSetting(
                            Tuneup.Type,
                            Tuneup.SubTypeVulnerabilityScheduler,
                            Tuneup.TuneupPoliciesChannelID);
                        tts.GetPacket(op);
                        // create telemetry response
                        try
                        {
                            // Uses the same _schedularEnabledBefore as the tuneup branch, so the
                            // comparison is against whichever scheduler packet was handled last.
                            if (_schedularEnabledBefore == null)
                                _schedularEnabledBefore = TaskSchedularSetting.IsEnabled(tts.TaskID);
                            string schedularEnabledNow = tts.Enabled;
                            if (_schedularEnabledBefore == Protection.Off && schedularEnabledNow == Protection.On)
                            {
                                EventsMgr2.PushProductEvent(_productType, EventComponentID.General, EventFeatureID.Vulnerability, VulnerabilityEvent.UserEnabledSchedular.ToString());
                            }
                            if (_schedularEnabledBefore == Protection.On && schedularEnabledNow == Protection.Off)
                            {
                                EventsMgr2.PushProductEvent(_productType, EventComponentID.General, EventFeatureID.Vulnerability, VulnerabilityEvent.UserDisabledSchedular.ToString());
                            }

                            _schedularEnabledBefore = schedularEnabledNow;
                        }
                        catch { }
                        // The save result joins ret just like the tuneup scheduler branch.
                        ret &= tts.Save(tts.TaskID);
                    }
                }
            }
            return ret;
        }

        public override bool SetProtectionStatus(string status)
        {
            throw new NotImplementedException();
        }

        public override bool Snooze(int millsecondsTimeout)
        {
            throw new NotImplementedException();
        }

        public override bool SuspendScanNow(string channelid)
        {
            throw new NotImplementedException();
        }
        public override bool Install(string channelid, out string errorMsg)
        {
            throw new NotImplementedException();
        }
        public override bool UnInstall()
        {
            throw new NotImplementedException();
        }
        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            throw new NotImplementedException();
        }

        public override bool ExecuteRemediationCommand(string channelid, Net.RemediationCommand command)
        {
            throw new NotSupportedException();
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            throw new NotImplementedException();
        }

        public override List<string> IsAlerted()
        {
            return null;
        }

        /// <summary>
        /// Builds the warnings: an outdated-scan warning when a suite with the clean feature, or a
        /// standalone tuneup product, is not on trial and has no scan within _scanFixIntervalDays;
        /// and a near-expiration notice when alerted with more days left than the threshold
        /// IsSecured uses. It returns null when neither applies.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            List<ReportLineNotificationCenter> ret = null;

            if (_featureType == Net.FeatureType.TuneupFeature || _featureType == Net.FeatureType.TuneupSAFeature)
            {
                // Tuneup features check the tuneup root key; the branch below checks the
                // vulnerability root key.
                if (((_productType == Net.ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasSuiteTuneupCleanFeature) || _productType == Net.ProductType.TuneupStandAloneProduct) &&
                    !EntitlementMgr.IsTrial(_productType, _entitlementComp, $"{_featureType}.GetWarnings", false) &&
                    !_isScanSecured(GlobalVar.TuneupRootKey))
                {
                    // Tuneup - do not perform a scan within 30 days
                    if (ret == null)
                        ret = new List<ReportLineNotificationCenter>();
                    ret.Add(NotificationBuilder.FeatureWarning.GetOutdatedScanWarnningNotification(_productType, _featureType, _scanFixIntervalDays));
                }
            }
            else
            {
                if (((_productType == Net.ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasSuiteTuneupCleanFeature) || _productType == Net.ProductType.TuneupStandAloneProduct) &&
                    !EntitlementMgr.IsTrial(_productType, _entitlementComp, $"{_featureType}.GetWarnings", false) &&
                    !_isScanSecured(GlobalVar.VulnerabilityRootKey))
                {
                    // Vulnerability - do not perform a scan within 30 days
                    if (ret == null)
                        ret = new List<ReportLineNotificationCenter>();
                    ret.Add(NotificationBuilder.FeatureWarning.GetOutdatedScanWarnningNotification(_productType, _featureType, _scanFixIntervalDays));
                }
            }

            // Subscription near expiration
            int numDays;
            bool alerted;
            // Uses the threshold opposite to IsSecured's, so a subscription near expiry is
            // reported either as a notice here or as a Renew there, never both.
            if (EntitlementMgr.GetDaysToExpiration(_productType, _entitlementComp, out numDays, out alerted) && alerted && numDays > LocalConfig.EntitlementDaysToExpirationErrorNotificationSeverity)
            {
                if (ret == null)
                    ret = new List<ReportLineNotificationCenter>();
                ret.Add(NotificationBuilder.Subscription.GetNearExpirationNotification(_productType, _featureType, numDays));
            }

            // Builder calls that return null are dropped, so callers see only real notifications.
            ret?.RemoveAll(x => x == null);

            return ret;
        }

        /// <summary>
        /// Gives at most one scan tip, and only when _supportTips is set and the notification level
        /// is "all". The feature must be secured with SecureNow not running and no recorded secure
        /// time, entitled, and installed for at least the feature's tip-day count. Errors are
        /// logged and return null.
        /// </summary>
        public override List<ReportLineNotificationCenter> GetTips()
        {
            List<ReportLineNotificationCenter> notificationsCenter = null;

            if (!_supportTips)
                return notificationsCenter;

            try
            {
                if (CommonHelper.IsNotificationLevel(@"all"))
                {
                    // Goes through GetStatistics so the secured flag and last secure time match
                    // what the overview shows.
                    FeatureStatistics stats = GetStatistics(GlobalVar.Device.ToString(), "");
                    if (stats == null)
                        return notificationsCenter;

                    // Offers a tip only for a feature that has never been secured and is not
                    // running SecureNow now.
                    if (stats.Status.IsSecured && !stats.Status.SecureNowIsRunning && CommonHelper.HasNeverHappened(stats.LastSecureTime))
                    {
                        string reason;
                        if (IsEntitled(null, out reason))
                        {
                            if (_featureType == Net.FeatureType.TuneupFeature || _featureType == Net.FeatureType.TuneupSAFeature)
                            {
                                DateTime installTime = _getInstallTime(GlobalVar.TuneupRootKey);
                                // Days are measured from the install time in the feature's own
                                // registry key; the tip shows once the configured count is
                                // reached.
                                if ((DateTime.Now.ToLocalTime() - installTime).TotalDays >= NotificationBuilder.TuneupTipDaysAfterInstall)
                                {
                                    notificationsCenter = new List<ReportLineNotificationCenter>() { NotificationBuilder.FeatureTipsMessages.GetScanTip(_productType, _featureType, ReportLineNotificationCenter.GetNotificationID(_featureType,NotificationBuilder.NotificationID.TuneupScanTip), ResourceMgr.Instance.GetStringValue("JID_PerformanceScan"), ResourceMgr.Instance.GetStringValue("JID_PerformanceScanTip")) };
                                }
                            }
                            else if (_featureType == Net.FeatureType.VulnerabilityFeature || _featureType == Net.FeatureType.VulnerabilitySAFeature)
                            {
                                DateTime installTime = _getInstallTime(GlobalVar.VulnerabilityRootKey);
                                if ((DateTime.Now.ToLocalTime() - installTime).TotalDays >= NotificationBuilder.VulnerabilityTipDaysAfterInstall)
                                {
                                    notificationsCenter = new List<ReportLineNotificationCenter>() { NotificationBuilder.FeatureTipsMessages.GetScanTip(_productType, _featureType, ReportLineNotificationCenter.GetNotificationID(_featureType, NotificationBuilder.NotificationID.VulnerabilityScanTip), ResourceMgr.Instance.GetStringValue("JID_VulnerabilityScan"), ResourceMgr.Instance.GetStringValue("JID_VulnerabilityScanTip")) };
                                }
                            }
                            // Once entitled, returns here with or without a tip.
                            return notificationsCenter;
                        }
                    }
                }
            }catch(Exception e)
            {
                Logger.Instance.Error($"{_productType.ToString()}-{_featureType.ToString()} GetTips Error:{e.Message}", true);
            }
            return notificationsCenter;
        }

        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }
    }
}
