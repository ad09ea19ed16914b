/*
 * Acts as the central host of the control-center service. OnStart loads configuration,
 * entitlements and the private policy, then registers the sub-controllers, event consumers and
 * feature services. It hosts the WCF endpoints, starts the USB volume watchers, and wires the
 * event handlers that make up most of the class. The gateway sends cloud policy updates to
 * __onConfigUpdate, which passes them to the feature service and to disk. Stored database packets
 * and scheduler ticks go to handlers that refresh security status, raise in-product messages, sync
 * policies or clean old logs. OnStop, OnSuspend and the resume methods walk the same lists that
 * OnStart filled. _featureWcfService and _statusChangeManager are the state shared by nearly every
 * handler.
 */
using Jalvivik.Common;
using Jalvivik.ControlCenter.Net;
using Jalvivik.DAL;
using Jalvivik.EventManager;
using Jalvivik.Features;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.NotificationCenter;
using Jalvivik.ObjectModule.Packets.NotificationCenter;
using Jalvivik.ObjectModule.RouteTable;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.SMBPolicies;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.Tuneup;
using Jalvivik.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;

namespace Jalvivik.ControlCenterSrv
{
    public partial class Controller : IBaseProduct
    {
        #region POD - Private Objects Declaration

        /// <summary>
        /// Created and started in RegisterUSBDetector and fed to Watcher_USBPluggedEvent.
        /// UnRegisterUSBDetector stops, disposes and nulls it, so it is null before registration
        /// and after a stop, and the ?. calls in the teardown rely on that.
        /// </summary>
        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removedWatcher;
        /// <summary>
        /// Set from PrivatePolicy.Load in OnStart and handed to EventsMgr, the task scheduler, the
        /// feature service and the account service. __onConfigUpdate passes a newly imported policy
        /// to those four holders through a local of the same name, so this field keeps the value
        /// loaded at start.
        /// </summary>
        public PrivatePolicy privatePolicy;

        /// <summary>
        /// This field and the six below it (IPC manager, task scheduler, event viewer queue,
        /// database queue, gateway and status change manager) are added to _controllersList in
        /// OnStart. From then on they are driven through IBaseProduct by start, stop, suspend and
        /// resume.
        /// </summary>
        private readonly Jalvivik.EventManager.EventManager _eventManager = new Jalvivik.EventManager.EventManager();
        private readonly IpcManager _ipcMgr = new IpcManager();
        public readonly Jalvivik.TaskScheduler.TaskScheduler _taskScheduler = new Jalvivik.TaskScheduler.TaskScheduler();
        public EventViewerQueue _eventViewer = new EventViewerQueue();
        public DatabaseQueue _databaseQueue = new DatabaseQueue();
        private readonly Jalvivik.Gateway.Gateway _gateway = new Jalvivik.Gateway.Gateway();
        public StatusChangeManager _statusChangeManager = new StatusChangeManager();
        /// <summary>
        /// The order of insertion in OnStart is the order in which every lifecycle loop and
        /// scheduler fan-out visits the controllers, starting with the gateway and ending with the
        /// status change manager.
        /// </summary>
        readonly List<IBaseProduct> _controllersList = new List<IBaseProduct>();
        /// <summary>
        /// Holds only the feature, devices and client-callbacks services. The account and messages
        /// services are hosted by StartWcfServices but get no lifecycle or scheduler calls through
        /// this list.
        /// </summary>
        private readonly List<IBaseProduct> _wcfImpServices = new List<IBaseProduct>();
        /// <summary>
        /// Filled and opened by StartWcfServices, then closed and emptied by StopWcfServices.
        /// Because of the clearing, a later start builds fresh hosts instead of reopening closed
        /// ones.
        /// </summary>
        readonly List<ServiceHost> _hostedServices = new List<ServiceHost>();
        /// <summary>
        /// Not readonly because OnStart replaces it with a list of the nine consumer fields below.
        /// Each consumer gets Set(this) there and OnStop() during shutdown.
        /// </summary>
        List<EventConsumerBase> _consumersList = new List<EventConsumerBase>();
        /// <summary>
        /// Each consumer is attached in OnStart to one or more event-manager streams by protocol
        /// type. Whether it is attached depends on the product's feature flags or on the
        /// dynamic-features setting.
        /// </summary>
        readonly UpdaterConsumer _updaterConsumer = new UpdaterConsumer();
        readonly AVScannerConsumer _avScannerConsumer = new AVScannerConsumer();
        readonly NetFilterConsumer _netFltConsumer = new NetFilterConsumer();
        readonly CntrlCtrConsumer _contlCntrConsumer = new CntrlCtrConsumer();
        readonly TuneupConsumer _tuneupConsumer = new TuneupConsumer();
        readonly BackupConsumer _backupConsumer = new BackupConsumer();
        readonly RestoreConsumer _restoreConsumer = new RestoreConsumer();
        readonly VPNConsumer _vpnConsumer = new VPNConsumer();
        readonly ScamConsumer _scamConsumer = new ScamConsumer();
        /// <summary>
        /// The service that most handlers here call into for policies, scans, protection status and
        /// statistics. It is also hosted as a WCF endpoint and raises the secure-status,
        /// entitlement and database-store events that OnStart subscribes to.
        /// </summary>
        public FeaturesService _featureWcfService = new FeaturesService();
        public DevicesService _devicesWcfService = new DevicesService();
        public AccountService _accountWcfService = new AccountService();
        public MessagesService _messagesWcfService = new MessagesService();
        /// <summary>
        /// StartWcfServices hosts this service without the CProcessAuthenticationBehavior that it
        /// adds to the first endpoint of the other four hosts.
        /// </summary>
        public ClientCallbacksService _clientCallbacksWcfService = new ClientCallbacksService();
        #endregion

        #region AccountService event handlers

        /// <summary>
        /// Subscribed in OnStart right after the WCF hosts open. When the account service reports a
        /// successful sign-in, this writes the account's e-mail address into the myKids
        /// global-settings policy as ParentEmailAccount. Products without parental control, and
        /// accounts with no e-mail address, leave the policy untouched.
        /// </summary>
        private void _accountWcfService__onAutheticationSuccess(object sender, ObjectModule.Net.AccountInfo accountInfo)
        {
            try
            {
                if(!SuiteTypeMgr.Instance.HasParentalControlFeature)
                {
                    return;
                }
                if (accountInfo != null && !string.IsNullOrEmpty(accountInfo.EmailAddress))
                {
                    // GetFeature is looked up by type. A null result is logged as an error, and
                    // the handler then returns without changing any policy.
                    MyKidsFeature myKidsObj = (MyKidsFeature)_featureWcfService.GetFeature(typeof(MyKidsFeature));
                    if (myKidsObj == null)
                    {
                        Logger.Instance.Error("_accountWcfService__onAutheticationSuccess: myKids is missing ?");
                        return;
                    }

                    // Only the global-settings subtype is requested. The loop below still checks
                    // each returned entry and takes the first one of that subtype.
                    var policies = myKidsObj.GetPolicies(new List<string> { Protocol.MyKids.SubTypeGlobalSett });
                    if (policies != null)
                    {
                        myKidsGlobalSettingsPolicyPacket myKidsSettPacket = null;
                        foreach (var policy in policies)
                        {
                            if (GenericPacket.IsSubType(policy, Protocol.MyKids.SubTypeGlobalSett))
                            {
                                myKidsSettPacket = new myKidsGlobalSettingsPolicyPacket(policy);
                                myKidsSettPacket.ParentEmailAccount = accountInfo.EmailAddress;
                                break;
                            }
                        }
                        if (myKidsSettPacket != null)
                        {
                            // The list sent back to SetPolicies is rebuilt to hold exactly one
                            // entry, the updated global-settings packet in JSON form. Other
                            // entries from GetPolicies are not re-sent.
                            policies.Clear();
                            policies.Add(myKidsSettPacket.ToJson());
                            myKidsObj.SetPolicies(policies);
                            Logger.Instance.Trace("_accountWcfService__onAutheticationSuccess: updated myKids with email: " + accountInfo.EmailAddress);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures during the lookup or the update are logged and go no further, so a
                // failed sign-in hook never reaches the account service that raised it.
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        #endregion

        #region Gateway event handlers

        /// <summary>
        /// Handler for the gateway's _onConfigUpdate, attached in OnStart. The policy type is
        /// matched case-insensitively by lowercasing both sides. For example, "PrivatePolicy"
        /// becomes "privatepolicy" and matches effectivePolicyType.PrivatePolicy. The chain is an
        /// else-if chain, so at most one branch applies, and each branch both applies the content
        /// to live components and saves it to disk.
        /// </summary>
        void __onConfigUpdate(string type, string content)
        {
            try
            {

                // The whole policy content goes into the log at Warn level, so large policies
                // produce large log lines.
                Logger.Instance.Warn("__onConfigUpdate invoked, type:" + type + ", content:" + content);
                // "avfeatureconfig" is dropped here on non-SMB products. On SMB products it
                // continues into the type comparisons below.
                if (type.ToLower() == "avfeatureconfig")
                {
                    if (!LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct))
                    {
                        return;
                    }
                }
                // "consumerprivatepolicy" is accepted as a second spelling for the private policy
                // and takes the same path.
                if (type.ToLower() == effectivePolicyType.PrivatePolicy.ToString().ToLower() || type.ToLower() == "consumerprivatepolicy")    //private params
                {
                    // When Import returns null, nothing is assigned or saved, and control falls
                    // through to the return at the end of the try.
                    var privatePolicy = PrivatePolicy.Import(content);

                    if (privatePolicy != null)
                    {
                        // The imported instance goes to the same four holders that OnStart fills,
                        // so the scheduler, event manager and both services switch to it before it
                        // is written to disk.
                        _taskScheduler.PrivatePolicy = privatePolicy;
                        EventsMgr.PrivatePolicy = privatePolicy;
                        _featureWcfService.PrivatePolicy = privatePolicy;
                        _accountWcfService.PrivatePolicy = privatePolicy;
                        PrivatePolicy.Save(content);
                        Logger.Instance.Trace("PrivatePolicy - Policy imported.");
                        if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                        {
                            try
                            {
                                // Convert.ToUInt32 throws for a negative, oversized or non-numeric
                                // value, and that throw is swallowed below. A value of 0 also
                                // leaves the registry as it was. For example, 300 is written as
                                // DWORD 300, while -1 writes nothing.
                                uint interval = Convert.ToUInt32(privatePolicy.EventsAggregationIntervalSec);
                                if (interval != 0)
                                {
                                    RegHelper.SetDwordValue(GlobalVar.MyKidsRootKey, GlobalVar.EventsAggregationIntervalSecRegVal, interval);
                                }
                            }
                            catch (Exception )
                            { }
                        }
                        return;
                    }
                }
                else if (type.ToLower() == effectivePolicyType.ProviderPolicy.ToString().ToLower())   //common params
                {
                    // The content is saved first. GetAuthPortalURL takes no argument, so the URL
                    // comes from ProviderPolicy itself rather than from the content string passed
                    // here. An empty URL leaves any existing registry value in place.
                    var commonPolcy = ProviderPolicy.Export(content);
                    ProviderPolicy.Save(content);
                    if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                    {
                        var authPortalURL = ProviderPolicy.GetAuthPortalURL();
                        if (!string.IsNullOrEmpty(authPortalURL))
                        {
                            RegHelper.SetValue(GlobalVar.WebFilterRootKey, "AuthPortalURL", authPortalURL);
                        }
                    }
                    Logger.Instance.Trace("ProviderPolicy - Policy imported.");
                }
                else if (type.ToLower() == effectivePolicyType.SuiteSupportPage.ToString().ToLower()) 
                {
                    // Support-page policies are saved under the product they belong to: the suite,
                    // the stand-alone tuneup product or the stand-alone backup product. Only the
                    // type string decides which one.
                    SupportPagePolicy.Save(ProductType.SuiteProduct, content);
                    Logger.Instance.Trace("SupportPage - Suite Policy imported.");
                }
                else if (type.ToLower() == effectivePolicyType.SATuneupSupportPage.ToString().ToLower())   
                {
                    SupportPagePolicy.Save(ProductType.TuneupStandAloneProduct, content);
                    Logger.Instance.Trace("SupportPage - SA Tuneup Policy imported.");
                }
                else if (type.ToLower() == effectivePolicyType.SABKPSupportPage.ToString().ToLower())   
                {
                    SupportPagePolicy.Save(ProductType.BackupStandAloneProduct, content);
                    Logger.Instance.Trace("SupportPage - SA Backup Policy imported.");
                }
                else if (type.ToLower() == effectivePolicyType.SecurityPolicy.ToString().ToLower())    //security params
                {
                    // Without the anti-virus feature the security policy is neither applied nor
                    // saved. The branch simply ends.
                    if (SuiteTypeMgr.Instance.HasAntiVirusFeature)
                    {
                        // The raw cloud content is wrapped once as the SubTypeValue of an
                        // import-cloud-policy packet. The same one-element request list is then
                        // sent to every feature below.
                        GenericPacket packet = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeImportCloudPolicy, Protocol.AVScanner.AVPoliciesChannelID);
                        packet.AddValue(Protocol.ControlCenter.SubTypeValue, content);
                        var request = new List<string> { packet.ToJson() };

                        // Each result is a bool? that is null if the feature service is null. The
                        // three firewall flags start at true so that the log line reads true for
                        // the firewalls skipped without full web filtering.
                        bool? hasAV = _featureWcfService?.SetPolicies(FeatureType.AntiVirusFeature, request);
                        bool? hasAtc = _featureWcfService?.SetPolicies(FeatureType.AVCFeature, request);
                        bool? hasMalPlg = _featureWcfService?.SetPolicies(FeatureType.MalwarePluginFeature, request);
                        bool? hasPrivFireWall = true;
                        bool? hasPubFireWall = true;
                        bool? hasDomFireWall = true;
                        if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                        {
                            hasPrivFireWall = _featureWcfService?.SetPolicies(FeatureType.PrivateWindowsFirewallFeature, request);
                            hasPubFireWall = _featureWcfService?.SetPolicies(FeatureType.PublicWindowsFirewallFeature, request);
                            hasDomFireWall = _featureWcfService?.SetPolicies(FeatureType.DomainWindowsFirewallFeature, request);
                        }
                        Logger.Instance.Trace(string.Format("__onConfigUpdate Security Policy: av:{0}, atc:{1}, malplg:{2}, prvFW:{3}, pubFW:{4}, domFW:{5}", hasAV, hasAtc, hasMalPlg, hasPrivFireWall, hasPubFireWall, hasDomFireWall));

                        SecurityPolicy.Save(content);
                        Logger.Instance.Trace("SecurityPolicy - Policy imported.");
                    }
                }
                else if (type.ToLower() == effectivePolicyType.WebFilteringPolicy.ToString().ToLower() )    //web-filtering params
                { 
                    // The web-filtering policy is merged rather than replaced. The current myKids
                    // global settings are read, WebFilteringPolicy.Import combines them with the
                    // cloud content, and the result is set back. An empty list makes ElementAt(0)
                    // throw, and the outer catch then skips the save below.
                    var webFilteringPolicyPackets = _featureWcfService?.GetPolicies(FeatureType.myKidsFeature, new List<string> { Protocol.MyKids.SubTypeGlobalSett });
                    var response = WebFilteringPolicy.Import(new myKidsGlobalSettingsPolicyPacket(webFilteringPolicyPackets?.ElementAt(0)), content);
                    var hasWebFiltering = _featureWcfService?.SetPolicies(FeatureType.myKidsFeature, response);
                    Logger.Instance.Trace(string.Format("__onConfigUpdate WebFiltering Policy: res:{0}", hasWebFiltering));

                    // The save happens only after the merge has been applied, so a failure while
                    // reading or importing leaves the stored web-filtering policy as it was.
                    WebFilteringPolicy.Save(content);
                    Logger.Instance.Trace("WebFilteringPolicy - Policy imported.");
                    
                }
                return;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_gateway__onConfigUpdate Error - " + ex.Message);
            }
        }

        #endregion

        #region DatabaseQueue event handlers
        /// <summary>
        /// Runs after the database queue stores a packet; OnStart subscribes it. The packet's
        /// subtype or type picks one branch, and the branches ask the status change manager to
        /// refresh assets or go on to build scan-report messages. The finally block signals the
        /// named event given under Protocol.SenderEvent, if there is one, whether or not a branch
        /// threw. A sender that supplied such a name is therefore released in both cases.
        /// </summary>
        private void _databaseQueue__onDatabaseStore(object sender, GenericPacket packet)
        {
            try
            {
                Logger.Instance.Trace("_databaseQueue__onDatabaseStore invoked with subType: " + packet.subtype);

                // Malware detection is matched by exact subtype equality, while the other branches
                // use IsSubTypeOf or IsEventOf.
                if (packet.subtype == Protocol.AVScanner.SubTypeMalwareDetectPacket)
                {
                    _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.MalwareDetect
                           , "onDatabaseStore.MalwareDetectBy-" + packet.type);
                }
                else if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket) && packet.Result == Protocol.Result.Succeeded)
                {
                    //context created by the caller which performed ScanNow request for the last completed scan.
                    var aVConcludeScanPacket = AVConcludeScanPacket.GetPacketEx(packet.ToJson());
                    // Only full and scheduled scans refresh the security status when they conclude
                    // successfully. Other scan modes store their result without a refresh.
                    if (aVConcludeScanPacket._ScanMode == AVUtils.ScanMode.scanModeFullScan || aVConcludeScanPacket._ScanMode == AVUtils.ScanMode.scanModeScheduledScan)
                    {
                        _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.ScanCompleted
                            , "onDatabaseStore.ConcludeScanPacket-" + aVConcludeScanPacket.ScanMode);
                    }

                    // These are the same two conditions that _generateAVScheduledScanIPM checks
                    // again and throws on, so only scheduled scans with at least one detection
                    // reach it.
                    if (aVConcludeScanPacket._ScanMode == AVUtils.ScanMode.scanModeScheduledScan && aVConcludeScanPacket.MalwaresDetected > 0)
                    {
                        _generateAVScheduledScanIPM(aVConcludeScanPacket);
                    }
                }
                else if (packet.IsSubTypeOf(Protocol.Updater.SubTypeAVSigUpdate) && packet.Status == Protocol.Status.Completed && Protocol.Updater.IsVisiblePacket(packet))
                {
                        // A signature update refreshes status only when it has completed and
                        // Protocol.Updater.IsVisiblePacket accepts the packet.
                        _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.SigUpdateCompleted
                          , "onDatabaseStore.AVSigUpdate");
                }
                else if (packet.IsTypeOf(Protocol.Tuneup.Type) && packet.Status == Protocol.Status.Completed)
                {
                    //context created by the caller which requested the tuneup scan
                     _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.ScanCompleted
                           , "onDatabaseStore.TuneupComplete");
                     // Called for every completed tuneup packet. The method itself checks for a
                     // successful result and for found issues before it shows anything.
                     _shouldGenerateTuneupVulnerabilityIPM(packet);

                }
                else if (packet.IsEventOf(Protocol.Updater.Type, Protocol.Updater.SubTypeProductUpdate) && packet.Status == Protocol.Status.Completed && Protocol.Updater.IsVisiblePacket(packet))
                {
                    _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.ProductUpdateCompleted
                            , "onDatabaseStore.ProductUpdate");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_databaseQueue__onDatabaseStore Error - " + ex.Message);
            }
            finally
            {
                // GetValue returns "" when the key is absent, so packets without a sender event
                // signal nothing.
                var signalEvent = packet.GetValue(Protocol.SenderEvent,"");
                if(!string.IsNullOrEmpty(signalEvent))
                {
                    Events.SignalNamedEvent(signalEvent);
                }
            }
        }

        /// <summary>
        /// Shows the scheduled anti-virus scan report message. The checks run in this order:
        /// argument checks, notification-level match, no message already shown for the group, and
        /// the user's NotifyUserIfIssuesFound setting on the scheduled full-scan task. The argument
        /// checks throw into this method's own catch, so bad input is logged and never reaches
        /// _databaseQueue__onDatabaseStore.
        /// </summary>
        void _generateAVScheduledScanIPM(AVConcludeScanPacket aVConcludeScanPacket)
        {
            try
            {
                if (aVConcludeScanPacket == null)
                {
                    throw new ArgumentNullException("aVConcludeScanPacket is null.");
                }
                if (aVConcludeScanPacket.MalwaresDetected == 0 || aVConcludeScanPacket._ScanMode != AVUtils.ScanMode.scanModeScheduledScan)
                {
                    throw new ArgumentException(string.Format("Invalid arguments, MalwaresDetected:{0}, _ScanMode:{1}, "
                        , aVConcludeScanPacket.MalwaresDetected, aVConcludeScanPacket._ScanMode));
                }

                // A notification level that does not match the packet's subtype and priority
                // silences the message without logging.
                if(!CommonHelper.IsNotificationLevelMatch(aVConcludeScanPacket.subtype, aVConcludeScanPacket.Priority))
                {
                    return;
                }

                // At most one message per group ID is kept. If a message for the scheduled
                // full-scan group is still present, the new report is dropped rather than queued.
                if (MessagesMgr.FindIPMByGroupIDV2(Protocol.Schedular.AVSFullScanScheduledID) != null)
                {
                    Logger.Instance.Warn("Controller _generateAVScheduledScanIPM - IPM:" + Protocol.Schedular.AVSFullScanScheduledID +  " is already being shown by other IPM, ignoring it");
                    return;
                }

                if (_featureWcfService == null)
                {
                    throw new Exception("_featureWcfService == null");
                }

                // The scheduled full-scan task policy holds NotifyUserIfIssuesFound. If no policy
                // comes back, the method throws and the report is skipped.
                var task = _featureWcfService.GetPolicies(FeatureType.AntiVirusFeature, new List<string> { Protocol.AVScanner.SubTypeFullScanScheduledTask });
                if (task == null || task?.Count == 0)
                {
                    throw new Exception(String.Format("Failed to get task policy, feature:{0}, subTYpe:{1}", FeatureType.AntiVirusFeature, Protocol.AVScanner.SubTypeFullScanScheduledTask));
                }
                var taskppacket = TaskSchedularSetting.GetTaskFromPolicies(task, Protocol.AVScanner.SubTypeFullScanScheduledTask);

                // An empty type on the loaded task marks that TaskSchedularSetting could not find
                // the subtype in the returned policies.
                if (string.IsNullOrEmpty(taskppacket.type))
                {
                    throw new Exception("Failed to load task object of: " + NewtonsoftHelper.SerializesObject(task));
                }

                if (taskppacket.NotifyUserIfIssuesFound)
                {
                    // Four resource keys are chosen by whether anything is still infected and
                    // whether the count is one. For example, TotalStillInfected 0 with
                    // MalwaresDetected 1 gives the singular "resolved" key, and TotalStillInfected
                    // 2 with MalwaresDetected 3 gives the plural "detected" key. The count fills
                    // the key's token.
                    string digitsResKey = "";
                    if (aVConcludeScanPacket.TotalStillInfected == 0)
                    {
                        if (aVConcludeScanPacket.MalwaresDetected == 1)
                        {
                            digitsResKey = "JID_AVScheduledScanResolvedMalwareIPM";
                        }
                        else
                        {
                            digitsResKey = "JID_AVScheduledScanResolvedMalwaresIPM";
                        }
                    }
                   else
                     {
                        if (aVConcludeScanPacket.MalwaresDetected == 1)
                        {
                            digitsResKey = "JID_AVScheduledScanDetectedMalwareIPM";
                        }
                        else
                        {
                            digitsResKey = "JID_AVScheduledScanDetectedMalwaresIPM";
                        }
                    }


                    // TotalStillInfected also decides the subtitle and the severity further down.
                    // A value of 0 gives the "resolved" subtitle with Normal severity, and
                    // anything else gives "detected" with Medium.
                    string subTitle = aVConcludeScanPacket.TotalStillInfected == 0 ? ResourceMgr.Instance.GetValue("JID_AVScheduledScanMalwaresResolved") : ResourceMgr.Instance.GetValue("JID_AVScheduledScanMalwaresDetected");

                    // The message ID is the conclude packet's channel ID, and the GroupID is the
                    // one checked by FindIPMByGroupIDV2 above. The single-instance event name is
                    // built from "{0}_SCHEDULED_SCAN_REPORT" with the feature enum name, e.g.
                    // AntiVirusFeature_SCHEDULED_SCAN_REPORT. Three buttons are offered: don't
                    // show next time, view report and OK.
                    MessagesMgr.PushV2(new InProductMessageV2
                    {
                        ID = aVConcludeScanPacket.channelid,
                        GroupID = Protocol.Schedular.AVSFullScanScheduledID,
                        EventType = EventType.ShowScanReport,
                        Category = "ScheduledScanDetection",
                        ProductType = ProductType.SuiteProduct,
                        FeatureType = FeatureType.AntiVirusFeature,
                        DialogTitle = GlobalVar.PRODUCT_NAME,
                        DialogSubtitle = subTitle,
                        ShowTime = true,
                        Time = DateTime.Now,
                        ShowCloseButton = true,
                        Message = ResourceMgr.Instance.GetTokendStringValue(digitsResKey, new List<string>() { aVConcludeScanPacket.MalwaresDetected.ToString() }),
                        HighLightedText = new List<string>(),
                        Severity = aVConcludeScanPacket.TotalStillInfected == 0 ? ReportSeverity.Normal : ReportSeverity.Medium,
                        SingleInstanceNamedEvent = CommonHelper.GetMessengerSingleInstanceEventName(
                            string.Format("{0}_SCHEDULED_SCAN_REPORT", FeatureType.AntiVirusFeature)),
                        PrivateData = new ShowScanReportIPM
                        {
                            UIItems = new List<UIItem>
                                {
                                    new UIItem { ID = ActionID.DontShowNextTime, Text = ResourceMgr.Instance.GetValue("JID_DontShowNextTime")} ,
                                    new UIItem { ID = ActionID.ViewScanReport, Text = ResourceMgr.Instance.GetValue("JID_ViewReport")} ,
                                    new UIItem { ID = ActionID.Dismiss, Text = ResourceMgr.Instance.GetValue("JID_OK")}
                                }
                        }.ToJson()
                    });
                }
                else
                {
                    // A false NotifyUserIfIssuesFound is logged as the user having chosen not to
                    // see the report again.
                    Logger.Instance.Trace("Controller _generateAVScheduledScanIPM - Will not generate scheduled scan IPM since user selected not to show next time.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_generateAVScheduledScanIPM Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Handles completed tuneup and vulnerability scans in two independent stages. The first
        /// updates the notification center for any successful scan with issues. The second shows a
        /// scheduled-scan pop-up only for full scans in scan mode, and it goes through the same
        /// level, group, task-policy and push steps as the anti-virus report. Failures are logged
        /// here and do not reach the database-store handler.
        /// </summary>
        void _shouldGenerateTuneupVulnerabilityIPM(GenericPacket packet)
        {
            try
            {
                // The generic packet is round-tripped through JSON to fill the typed tuneup
                // response, which supplies TotalIssues, ScanType, ScanMode, VulnerabilityScan and
                // StandAlone.
                var tuneupScanResponsePacket = new TuneupScanResponsePacket();
                tuneupScanResponsePacket.GetPacket(packet.ToJson());
                // The notification-center entry is raised for any successful tuneup scan with
                // issues. The pop-up below also needs a full scan run in scan (not clean) mode.
                if(packet.Result == Protocol.Result.Succeeded && packet.Status == Protocol.Status.Completed && tuneupScanResponsePacket.TotalIssues > 0)
                {
                    var notificationCenterPacket = NotificationBuilder.ScanCompleted.GetTuneupVulnerabilityScanNotification(tuneupScanResponsePacket);
                    if (notificationCenterPacket != null)
                    {
                        // The notification-center update is followed by a secure-status refresh
                        // only when the builder returned a packet.
                        NotificationCenter.Instance.Update(notificationCenterPacket);

                        _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.SecureStatusChange
                          , "onDatabaseStore.TuneupVulnerabilityScanCompleted");
                    }   
                }
                if (packet.Result == Protocol.Result.Succeeded && packet.Status == Protocol.Status.Completed  && tuneupScanResponsePacket.ScanType == TuneupScanType.Full && tuneupScanResponsePacket.ScanMode == TuneupScanMode.Scan 
                    && tuneupScanResponsePacket.TotalIssues > 0)
                {
                    // The notification-level check sits inside the pop-up stage, so a level
                    // mismatch suppresses only the pop-up. The notification-center entry above is
                    // still written.
                    if (!CommonHelper.IsNotificationLevelMatch(packet.subtype, packet.Priority))
                    {
                        return;
                    }
                    string groupID = "";

                    // The group ID comes from two flags. For example, VulnerabilityScan true with
                    // StandAlone false gives VulnerabilityScheduledID, and VulnerabilityScan false
                    // with StandAlone true gives TuneupSAScheduledID.
                    if (tuneupScanResponsePacket.VulnerabilityScan)
                    {
                        groupID = tuneupScanResponsePacket.StandAlone ? Protocol.Schedular.VulnerabilitySAScheduledID : Protocol.Schedular.VulnerabilityScheduledID;
                    }
                    else
                    {
                        groupID = tuneupScanResponsePacket.StandAlone ? Protocol.Schedular.TuneupSAScheduledID : Protocol.Schedular.TuneupScheduledID;
                    }
                    if (MessagesMgr.FindIPMByGroupIDV2(groupID) != null)
                    {
                        Logger.Instance.Warn("Controller _shouldGenerateTuneupVulnerabilityIPM - groupID:" + groupID + " is already being shown by other IPM, ignoring it");
                        return;
                    }

                    if (_featureWcfService == null)
                    {
                        throw new Exception("_featureWcfService == null");
                    }

                    // These start as unknown or default values and are always replaced by one of
                    // the two branches below, which pick the scheduler subtype, feature and
                    // product from the same two flags as the group ID.
                    FeatureType featType = FeatureType.UnknownFeature;
                    ProductType productType = default(ProductType);
                    string subType = "";

                    if (tuneupScanResponsePacket.VulnerabilityScan)
                    {
                        subType = Protocol.Tuneup.SubTypeVulnerabilityScheduler;
                        featType = tuneupScanResponsePacket.StandAlone ? FeatureType.VulnerabilitySAFeature : FeatureType.VulnerabilityFeature;
                        // Standalone scans are filed under the SA tuneup product. Suite scans use
                        // ProductType.SuiteProduct.
                        productType = tuneupScanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct;
                    }
                    else
                    {
                        subType = Protocol.Tuneup.SubTypeTuneupScheduler;
                        featType = tuneupScanResponsePacket.StandAlone? FeatureType.TuneupSAFeature : FeatureType.TuneupFeature;
                        productType = tuneupScanResponsePacket.StandAlone ? ProductType.TuneupStandAloneProduct : ProductType.SuiteProduct;
                    }
                
                    // Each of the four feature variants has its own scheduled task policy, so the
                    // user's NotifyUserIfIssuesFound setting is read per feature and per
                    // stand-alone or suite product.
                    var task = _featureWcfService.GetPolicies(featType, new List<string> { subType });
                    if (task == null || task?.Count == 0)
                    {
                        throw new Exception(String.Format("Failed to get task policy, feature:{0}, subTYpe:{1}", featType, subType));
                    }

                    var taskppacket = TaskSchedularSetting.GetTaskFromPolicies(task, subType);

                    if (string.IsNullOrEmpty(taskppacket.type))
                    {
                        throw new Exception("Failed to load task object of: " + NewtonsoftHelper.SerializesObject(task));
                    }

                    if (taskppacket.NotifyUserIfIssuesFound)
                    {
                        // Subtitle and message text follow the scan kind, with TotalIssues as the
                        // token. This pop-up is always Medium severity, unlike the anti-virus
                        // report.
                        var subTitle = tuneupScanResponsePacket.VulnerabilityScan ? ResourceMgr.Instance.GetValue("JID_VulnerableAppsDetected") : ResourceMgr.Instance.GetValue("JID_TuneupIssuesDetected");

                        MessagesMgr.PushV2(new InProductMessageV2
                        {
                            ID = packet.channelid,
                            GroupID = groupID,
                            EventType = EventType.ShowScanReport,
                            Category = "ScheduledScanDetection",
                            FeatureType = featType,
                            ProductType = productType,
                            DialogTitle = GlobalVar.PRODUCT_NAME,
                            DialogSubtitle = subTitle,
                            ShowTime = true,
                            Time = DateTime.Now,
                            ShowCloseButton = true,
                            Message = tuneupScanResponsePacket.VulnerabilityScan ? ResourceMgr.Instance.GetTokendStringValue("JID_VulnerabilityScanIssuesIPM", new List<string>() { tuneupScanResponsePacket.TotalIssues.ToString() }) :
                                    ResourceMgr.Instance.GetTokendStringValue("JID_TuneupScanIssuesIPM", new List<string>() { tuneupScanResponsePacket.TotalIssues.ToString() }),
                            HighLightedText = new List<string>(),
                            Severity = ReportSeverity.Medium,
                            SingleInstanceNamedEvent = CommonHelper.GetMessengerSingleInstanceEventName(
                            string.Format("{0}_SCHEDULED_SCAN_REPORT", featType)),
                            PrivateData = new ShowScanReportIPM
                            {
                                UIItems = new List<UIItem>
                                {
                                    new UIItem { ID = ActionID.DontShowNextTime, Text = ResourceMgr.Instance.GetValue("JID_DontShowNextTime")} ,
                                    new UIItem { ID = ActionID.ViewScanReport, Text = ResourceMgr.Instance.GetValue("JID_ViewReport")} ,
                                    new UIItem { ID = ActionID.Dismiss, Text = ResourceMgr.Instance.GetValue("JID_OK")}
                                }
                            }.ToJson()
                        });
                    }
                    else
                    {
                        Logger.Instance.Trace("Controller _shouldGenerateTuneupVulnerabilityIPM - Will not generate Tuneup/Vulnerability scheduled scan IPM since user selected not to show next time.");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_shouldGenerateTuneupVulnerabilityIPM Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Serves the feature service's database-store requests. A timeout of 0 queues the packet
        /// with Push and returns without waiting. Any other value, e.g. 5000, uses PushSync and
        /// waits up to that many milliseconds, and its result is what the feature service receives.
        /// </summary>
        bool _featureWcfService__ondatabaseStorRequeste(string sender, FeatureType feature, GenericPacket packet, int timeoutMillSeconds)
        {
            if (timeoutMillSeconds == 0)
            {
                return _databaseQueue.Push(packet);
            }
            return _databaseQueue.PushSync(packet, timeoutMillSeconds);
        }

        #endregion

        #region FeaturesService event handlers
        private void featureWcfService__onEntitlementChangeEvent(object sender, object data)
        {
            // Any entitlement change reported by the feature service only triggers an asset
            // refresh, tagged with the entitlement reason.
            _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.EntitlementStatusChanged, "onEntitlementChangeEvent");
        }
        /// <summary>
        /// Reacts only to completed messages whose ID EntitlementAction.IsSystem accepts. Device
        /// status is refreshed without a cloud upload, and then the management consoles are told
        /// that the secure status changed.
        /// </summary>
        private void MessagesMgr__onMessagesComplete(object sender, InProductMessage message)
        {
            if(message != null && EntitlementResponse.EntitlementAction.IsSystem(message.MessageId))
            {
                refreshDeviceStatus(false);
                ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.secureStatusChanged}, null);
            }
        }

        private void EventsMgr__onMalwareDetectEventReported(AVUtils.ScanMode scanMode, string id)
        {
            try
            {
                // A fresh GUID is the channel ID, so each report becomes its own packet. The
                // detection ID and the scan mode, as an int, travel as values.
                GenericPacket packet = new GenericPacket(Protocol.GenericNotification.Type, Protocol.GenericNotification.MalwareDetectIDReported, Guid.NewGuid().ToString());
                packet.AddValue(Protocol.GenericNotification.MalwareDetectIDReported, id);
                packet.AddIntValue("ScanMode", (int)scanMode);

                // Waits up to 10000 ms for the store and ignores the result. Errors are logged at
                // Trace level only.
                _databaseQueue?.PushSync(packet, 10000);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Trace("EventsMgr__onMalwareDetectEventReported Error - " + ex.Message);
            }
        }
        private void EventsMgr__onWebFilteringReplicationReported(object sender, List<string> IDs)
        {
            try
            {
                // The reported web-filtering event IDs are stored as one JSON array value, and the
                // push waits up to 60000 ms.
                GenericPacket packet = new GenericPacket(Protocol.GenericNotification.Type, Protocol.GenericNotification.SubTypewebFltEventsReported, Guid.NewGuid().ToString());
                packet.AddValue(Protocol.GenericNotification.WebFltEventIDsReported, NewtonsoftHelper.SerializesObject(IDs));
                _databaseQueue?.PushSync(packet, 60000);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("EventsMgr__onWebFilteringReplicationReported Error - " + ex.Message);
            }
        }
        #endregion

        #region _taskScheduler event handlers

        /// <summary>
        /// Subscribed to the scheduler's runTaskEvent in OnStart. Each task is handled first by
        /// this controller's own OnSchedulerNotify, then by every sub-controller in list order,
        /// then by the WCF feature services. Each sub-controller and service call has its own try,
        /// so one failure does not stop the rest of the fan-out.
        /// </summary>
        private void _taskScheduler_runTaskEvent(object sender, RunTaskArgs args)
       {
            if (args == null)
            {
                Logger.Instance.Error("_taskScheduler_runTaskEvent - null argument.");
                return;
            }

            OnSchedulerNotify(args);
            foreach (var ctrl in _controllersList)
            {
                try
                {
                    ctrl.OnSchedulerNotify(args);
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("SchedularHandler _taskScheduler_runTaskEvent controller Error - ", ex);
                }
            }
            foreach (var imp in _wcfImpServices)
            {
                try
                {
                    imp.OnSchedulerNotify(args);
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Error("SchedularHandler _taskScheduler_runTaskEvent OnSchedulerNotify Error - ", ex);
                }
            }
        }

        #endregion

        #region FeatureService event handlers

        /// <summary>
        /// Handles the feature service's secure-status event. The remediation list is flattened
        /// into a "key:value" string joined by commas for the log. For example, K1 with V1 and K2
        /// with a null value give "K1:V1,K2:". RequestConsoleRefreshNow then decides between the
        /// immediate refresh and the normal refresh request.
        /// </summary>
        private void _featureWcfService__onSecureStatusChangeEvent(object sender, FeatureStatus secureArgs)
        {
            try
            {
                Logger.Instance.Warn("Security Status has changed:");
                string reason = string.Empty;

                if (secureArgs != null && secureArgs.RemediationList != null)
                {
                    reason = String.Join(",", secureArgs.RemediationList.Select(kv => kv.Key.ToString() + ":" + kv.Value?.ToString()));
                    Logger.Instance.Trace($"Sender '{sender}' has notified that security status has changed status to '{secureArgs?.IsSecured}' , reason : '{(reason != null ? reason : "Not specified")}'");
                }
                else
                {
                    Logger.Instance.Trace($"Sender {sender} has notified that that security status has changed, reason not specified.");
                }

                if (secureArgs.RequestConsoleRefreshNow)
                {
                    _statusChangeManager?.onRequestRefreshAssetsNow(SecStatusChangedCallReason.SecureStatusChange,string.Format("onSecureStatusChangeEvent(Now)-Sender:{0}", sender));
                }
                else
                {
                    _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.SecureStatusChange, string.Format("onSecureStatusChangeEvent-Sender:{0}", sender));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("_featureWcfService__onSecureStatusChangeEvent Error", ex);
            }
        }

        #endregion

        #region Private WMI USB Management
        /// <summary>
        /// Runs for each volume-arrival event from the insert watcher. Nothing happens unless the
        /// ProtectUSB DWORD under the anti-virus scanner key is non-zero, and a missing value reads
        /// as 0. The drive is given a display label, must be a removable drive, and is then sent to
        /// the anti-virus feature as a shell-mode scan.
        /// </summary>
        void Watcher_USBPluggedEvent(object sender, EventArrivedEventArgs e)
        {
            string drive = string.Empty;
            string driveLabel = string.Empty;
            try
            {
                if(RegHelper.GetDwordValue(GlobalVar.AntiVirusScannerRootKey, GlobalVar.ProtectUSBRegVal, 0) == 0)
                {
                    return;
                }
                // DriveName arrives without a trailing backslash on some systems. The label lookup
                // therefore tries both forms, e.g. "E:" and then "E:\", which is how DriveInfo
                // names drives.
                drive = e.NewEvent.Properties["DriveName"].Value.ToString();
                try
                {
                    var volumes = DriveInfo.GetDrives();
                    if(volumes != null)
                    {
                        try
                        {
                            // Single throws when no drive or more than one drive matches. The
                            // throw is swallowed, so the second lookup gets a chance, and a
                            // failure there is swallowed by the outer catch and leaves the label
                            // empty.
                            driveLabel = volumes.Single(n => n.Name.ToLower() == drive.ToLower()).VolumeLabel;
                        }
                        catch (Exception)
                        { }
                        if (string.IsNullOrEmpty(driveLabel))
                        {
                            driveLabel = volumes.Single(n => n.Name.ToLower() == (drive + "\\").ToLower()).VolumeLabel;
                        }
                    }
                }
                catch (Exception)
                { }

                // A label "Backup" on drive "E:" becomes "Backup (E:)". With no label, the text is
                // the localized USB-drive string followed by " E:".
                if (!string.IsNullOrEmpty(driveLabel))
                {
                    driveLabel += string.Format(" ({0})", drive);
                }
                else
                {
                    driveLabel = driveLabel + ResourceMgr.Instance.GetStringValue("JID_USBDrive") + " " + drive;
                }

                // The path is normalised to end in a backslash, e.g. "E:" becomes "E:\", before
                // the removable-drive check and before it is used as the scan path.
                if (!drive.EndsWith("\\"))
                {
                    drive += "\\";
                }

                if(!DirectoryHelper.IsRemovableDrive(drive))
                {
                    Logger.Instance.Warn("USB Plugged: drive " + drive + " is not removable drive and will be ignored.");
                    return;
                }

                Logger.Instance.Warn("USB Plugged on drive: " + drive);
                // The request is marked as a USB-plug scan requested by the removable-drive
                // scanner, and its scan name is the localized description plus the drive label.
                // The request ID seeds the packet, while ScanNow receives the packet's own channel
                // ID.
                var requestID = Guid.NewGuid().ToString();
                AVScanRequestPacket aVScanRequestPacket = new AVScanRequestPacket(requestID);
                var scanPath = new List<string>() { drive };
                aVScanRequestPacket.SetScanPaths(scanPath);
                aVScanRequestPacket.SetShellScanMode();
                aVScanRequestPacket.AddBooleanValue(Protocol.AVScanner.USBPlugScan, true);
                aVScanRequestPacket.AddValue(Protocol.AVScanner.ScannedFolderLable, driveLabel);
                aVScanRequestPacket.ScanRequestedBy = Protocol.RequestedByRemovableDriveScanner;
                aVScanRequestPacket.ScanName = ResourceMgr.Instance.GetValue("JID_RemovableDriveScanDesc") + " " + driveLabel;
                var result = _featureWcfService?.ScanNow(FeatureType.AntiVirusFeature, aVScanRequestPacket.channelid, aVScanRequestPacket.ToJson());
                Logger.Instance.Trace(String.Format("Scan USB request invoked, drive:{0}, channelID:{1},  result:{2}", drive, requestID, result));
                return;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error Watcher_USBPluggedEvent - " + ex.Message + " , Drive: " + drive);
            }
        }

        void Watcher_USBUnPluggedEvent(object sender, EventArrivedEventArgs e)
        {
            string drive = string.Empty;
            try
            {
                // Removal events are only logged; no scan or state change follows.
                drive = e.NewEvent.Properties["DriveName"].Value.ToString();
                Logger.Instance.Warn("USB UnPlugged on drive: " + drive);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(String.Format("Error Watcher_USBUnPluggedEvent - {0} , Drive: {1}", ex.Message, drive != null ? drive : "Null"));
            }
        }

        #endregion

        #region Controller functions
        /// <summary>
        /// Signals the tray process in every user session with one of three states. No errors or
        /// warnings means Secured. Any High-severity line means Not Secured, which wins over
        /// warnings. Otherwise Medium lines mean attention is needed. For example, 1 High and 2
        /// Medium give Not Secured, and 0 High with 2 Medium gives attention needed.
        /// Non-anti-virus, non-suite products return at once.
        /// </summary>
        public void SetTrayStatus(string sender)
        {
            try
            {
                if(!SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                {
                    return;
                }

                int errorsCount = 0;
                int warnningsCount = 0;
               
                // With notificationCenter set to true, the counts come from the
                // notification-center snapshot held by the product-suite feature.
                bool notificationCenter = true;
                string context = "";
                if(notificationCenter)
                {
                    var lastNotifyResponse = _featureWcfService.GetPolicies(FeatureType.ProductSuiteFeature, new List<string> { Protocol.ControlCenter.SubTypeNotificationsSnapshot });
                    // A missing or empty snapshot leaves both counts at 0, which leads to the
                    // Secured signal below.
                    if (lastNotifyResponse != null && lastNotifyResponse.Count > 0)
                    {
                        var notificationCenterPacket = new NotificationCenterPacket();
                        notificationCenterPacket.GetPacket(lastNotifyResponse.ElementAt(0));
                        var lstSnapShot = notificationCenterPacket.NotificationCenterSnapshot;
                        // Errors are the snapshot's High-severity report lines and warnings its
                        // Medium ones. Other severities count toward neither.
                        errorsCount = lstSnapShot.reportLinesNotifications.Where(x => (x.Severity == ReportSeverity.High)).Count();
                        warnningsCount = lstSnapShot.reportLinesNotifications.Where(x => (x.Severity == ReportSeverity.Medium)).Count();
                        context = string.Format(", errorsCount:{0}, warnningsCount:{1}, by:'{2}'", errorsCount, warnningsCount, sender);
                    }
                }
                else
                {
                    bool secured = _featureWcfService.IsProductTypeSecured(true, out warnningsCount, out errorsCount, ProductType.SuiteProduct);
                    bool isEntmntCritical, isEntmntWarnning;
                    isEntmntCritical = !_featureWcfService.IsProductTypeAlertedByEntitlement(out isEntmntWarnning, ProductType.SuiteProduct);

                    if (!isEntmntCritical && !isEntmntWarnning)
                    {
                        warnningsCount++;
                    }
                    else if (!isEntmntCritical & isEntmntWarnning)
                    {
                        errorsCount++;
                    }
                    context = string.Format(", secured:{0}, securedEnt:{1}, errors:{2}, warnning:{3}, EntitlementCritical:{4}, Requested by:'{5}'"
                     , secured, isEntmntCritical, errorsCount, warnningsCount, isEntmntWarnning, sender.ToString());
                }
                //the below implies all is secured and entitlement has no problem
                if (errorsCount == 0 && warnningsCount == 0)
                {
                    Logger.Instance.Trace("Tray status = Secured" + context);
                    Events.SignalAppsSessionsNamedEvent(GlobalVar.TrayBinName, GlobalVar.TRAY_SHOWSECURED_EVENT);
                }
                else if (errorsCount > 0)
                {
                    Logger.Instance.Warn("Tray status = Not Secured" + context);
                    Events.SignalAppsSessionsNamedEvent(GlobalVar.TrayBinName, GlobalVar.TRAY_SHOWNOTSECURED_EVENT);
                }
                else if (warnningsCount > 0)
                {
                    Logger.Instance.Warn("Tray status = Warnned" + context);
                    Events.SignalAppsSessionsNamedEvent(GlobalVar.TrayBinName, GlobalVar.TRAY_SHOWATTENNEEDED_EVENT);
                }

                // set AV protection status
                try
                {
                    if(SuiteTypeMgr.Instance.HasAntiVirusFeature)
                    {
                        var protectionStatus = _featureWcfService.GetProtectionStatus(FeatureType.AntiVirusFeature);
                        if (protectionStatus == Protection.On)
                        {
                            Logger.Instance.Trace("Tray status = Protection is Enabled");
                            Events.SignalAppsSessionsNamedEvent(GlobalVar.TrayBinName, GlobalVar.TRAY_PROTECTION_IS_ENABLED_EVENT);
                        }
                        else if (protectionStatus == Protection.Off)
                        {
                            Logger.Instance.Trace("Tray status = Protection is Disabled");
                            Events.SignalAppsSessionsNamedEvent(GlobalVar.TrayBinName, GlobalVar.TRAY_PROTECTION_IS_DISABLED_EVENT);
                        }
                    }
                }
                catch { }
                return;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("SetTrayStatus Error - " + ex.Message, true);
            }
        }

        /// <summary>
        /// Builds five hosts from the service instances and then opens them in insertion order.
        /// Indexing Endpoints[0] needs at least one configured endpoint per service. Any failure is
        /// logged and rethrown, which makes OnStart return false and skip the start-up steps after
        /// hosting.
        /// </summary>
        void StartWcfServices()
        {
            try
            {
                ServiceHost host = new ServiceHost(_featureWcfService);
                host.Description.Endpoints[0].Behaviors.Add(new CProcessAuthenticationBehavior());
                _hostedServices.Add(host);

                host = new ServiceHost(_devicesWcfService);
                host.Description.Endpoints[0].Behaviors.Add(new CProcessAuthenticationBehavior());
                _hostedServices.Add(host);

                host = new ServiceHost(_accountWcfService);
                host.Description.Endpoints[0].Behaviors.Add(new CProcessAuthenticationBehavior());
                _hostedServices.Add(host);

                host = new ServiceHost(_messagesWcfService);
                host.Description.Endpoints[0].Behaviors.Add(new CProcessAuthenticationBehavior());
                _hostedServices.Add(host);

                host = new ServiceHost(_clientCallbacksWcfService);
                _hostedServices.Add(host);

                // If an Open throws, the hosts opened before it stay open and stay in
                // _hostedServices, where StopWcfServices later closes them.
                foreach (var item in _hostedServices)
                {
                    item.Open();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("StartWcfServices Error - " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Closes each host that is not already Closed, each in its own try, so one failing Close
        /// does not leave the others open. The list is emptied in finally.
        /// </summary>
        void StopWcfServices()
        {
            try
            {
                foreach (var host in _hostedServices)
                {
                    try
                    {
                        if (host.State != CommunicationState.Closed)
                        {
                            host.Close();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance.Error("Error - " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("StopWcfServices Error - " + ex.Message);
            }
            finally
            {
                try
                {
                    _hostedServices?.Clear();
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Starts the two WMI volume-change watchers, one for arrivals and one for removals.
        /// Removing the ProcessExit handler before adding it keeps a single subscription if
        /// registration runs more than once.
        /// </summary>
        void RegisterUSBDetector()
        {
            try
            {
                // A run that ends without a stop (/COMMAND returns once started) releases them at
                // its exit, as the stop does.
                AppDomain.CurrentDomain.ProcessExit -= Controller_ProcessExit;
                AppDomain.CurrentDomain.ProcessExit += Controller_ProcessExit;

                _insertWatcher = new ManagementEventWatcher();
                WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");
                _insertWatcher.EventArrived += new EventArrivedEventHandler(Watcher_USBPluggedEvent);
                _insertWatcher.Query = insertQuery;
                _insertWatcher.Start();

                _removedWatcher = new ManagementEventWatcher();
                insertQuery = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 3");
                _removedWatcher.EventArrived += new EventArrivedEventHandler(Watcher_USBUnPluggedEvent);
                _removedWatcher.Query = insertQuery;
                _removedWatcher.Start();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RegisterUSBDetector Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the USB watchers when the process exits; this is subscribed by
        /// RegisterUSBDetector.
        /// </summary>
        void Controller_ProcessExit(object sender, EventArgs e)
        {
            UnRegisterUSBDetector();
        }

        /// <summary>
        /// Each Stop has its own try, so a failing Stop does not prevent Dispose. Nulling both
        /// fields at the end makes a second call, e.g. OnStop followed by ProcessExit, do nothing
        /// through the ?. operators.
        /// </summary>
        void UnRegisterUSBDetector()
        {
            try
            {
                _insertWatcher?.Stop();
            }
            catch (Exception ) { }
            try
            {
                _removedWatcher?.Stop();
            }
            catch (Exception ) { }
            try
            {
                // Released as well: a watcher left to its finalizer throws there under Mono,
                // which ends the process (or holds its exit) after the stop.
                _insertWatcher?.Dispose();
                _removedWatcher?.Dispose();
            }
            catch (Exception ) { }
            _insertWatcher = _removedWatcher = null;
        }

        /// <summary>
        /// Starts one tray launch per running explorer process on a background task and returns
        /// true as soon as the task is started, not when the trays are running. Each launch runs
        /// the uninstall executable as the logged-on user with arguments that ask it to start the
        /// tray binary unelevated with /-oninstall, tied to that explorer's process ID. Launch
        /// errors inside the task are swallowed.
        /// </summary>
        bool OnInstallStartTrays()
        {
            try
            {
                new Task(() =>
                {
                    try
                    {
                        var explorers = Process.GetProcessesByName("explorer").Distinct().ToArray();
                        int sessionID = 0;
                        foreach (var explorer in explorers)
                        {
                            ProcessHelper.ExecuteAsLoggedUser(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.UninstallExeName),
                                "/CreateUnElevateProcess /" + GlobalVar._slash + Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.TrayBinName) + GlobalVar._slash + " /-oninstall",
                                0, out sessionID, false, 5, default(CancellationToken), explorer.Id);
                        }
                    }
                    catch (Exception) { }
                }).Start();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Controller onInstallStartTrays Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes renewal reminders once the suite subscription again has more days left than the
        /// configured threshold. The comparison is strict, so with a threshold of 30, 31 days
        /// removes them and 30 does not. Up to three kinds are deleted: the refresh-subscription
        /// entry when supported, renew entries in the notification cache, and the tray modal renew
        /// message. A status refresh follows only if something was deleted.
        /// </summary>
        void DeleteUITrayModalRenewIPMs(string by)
        {
            try
            {
                bool ret = EntitlementMgr.GetDaysToExpiration(ProductType.SuiteProduct, EntitlementMgr.ProductToKeyFeature(ProductType.SuiteProduct), out int daysToExpiration, out bool alerted);
                bool notificationsChanged = false;
                bool deleteUIRefresh = false;
                if (ret && daysToExpiration > LocalConfig.EntitlementDaysToExpirationMatchWtpConditionForRenewalIPM)
                {
                    if (LocalConfig.SupportRefreshSubscriptionWTPIPM)
                    {
                        deleteUIRefresh = NotificationCenter.Instance.DeleteNotificationFromCache(ProductType.SuiteProduct, NotificationBuilder.NotificationID.RefreshSubscription);
                    }
                    bool deleteUIRenew = NotificationCenter.Instance.DeleteRenewWTPNotificationsFromCache(ProductType.SuiteProduct);
                    bool deleteTrayModal = MessagesMgr.DeleteWTPRenewMessageV2(true);
                    // All three deletions have already run above; the non-short-circuit | only
                    // combines their results to decide whether anything changed.
                    if (deleteUIRefresh | deleteUIRenew | deleteTrayModal)
                    {
                        notificationsChanged = true;
                        Logger.Instance.Warn(string.Format("{0} - Some renew IPM notifications should be deleted, ret:{1}, alerted:{2}, dayToExpiration:{3}, deleteUIRefresh:{4}, deleteUIRenew:{5}, deleteTrayModal:{6}"
                            , by, ret, alerted, daysToExpiration, deleteUIRefresh, deleteUIRenew, deleteTrayModal));
                        Logger.Instance.Warn(by + " - Invoking onRequestRefreshAssets to ensure Refresh Subscription notification is shown on the WTP console.");
                    }
                    else
                    {
                        Logger.Instance.Debug(by + " - No WTP renew related ui notifications/tray/modal was found in the notifications database.");
                    }
                }
                if (notificationsChanged)
                {
                    _statusChangeManager?.onRequestRefreshAssets(SecStatusChangedCallReason.EntitlementStatusChanged, "EntitlementMgr__onEntitlementSync Notification Center changed");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DeleteUITrayModalRenewIPMs Error - " + ex.Message);
            }
        }
        #endregion

        #region Controller Events
        /// <summary>
        /// Brings the service up in a fixed order. Process-wide initialisation and loading of
        /// configuration come first. Then controllers, consumers and event handlers are registered,
        /// controllers start, feature services start, WCF hosting opens, scheduled tasks reload,
        /// USB watchers start, and the initial status and device refresh run. The result is the AND
        /// of the controllers' OnStart results, or false if any step throws, in which case every
        /// step after the throw is skipped.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            Logger.Instance.Trace("The Control Center is starting, Dynamic features are:" + (LocalConfig.Instance.DynamicFeatures ? "On" : "Off") + "...");
            bool ret = true;

            try
            {
                VPNManager.RegisterToResolveEventHandler();
                SuiteTypeMgr.Instance.DynamicFeatures = LocalConfig.Instance.DynamicFeatures;

                // TLS settings, directories, test hooks, resources and both crypto helpers are set
                // up before anything below reads files, strings or encrypted data.
                CommonHelper.SetTLSProperties();

                Directories.Init(false);
                AutoTestsMgr.Init();
                ResourceMgr.Instance.Init();
                CryptoHelperOnceV2.Instance.Init();

                // On a first run with no proxy file, default proxy settings are serialised,
                // encrypted and saved. A failure is only logged and start-up continues.
                if (!File.Exists(ProxyHelper.ProxyFilePath()))
                {
                    try
                    {
                        CryptoHelperOnce.EncryptW(NewtonsoftHelper.SerializesObject(new ProxySettingsWSA()), out string encryptedProxy);
                        ProxyHelper.Save(encryptedProxy);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("[PSMQ] - Failed to save proxy, Error:" + ex.Message, true);
                    }
                }
                if (ProxyHelper.GetWSAProxy() != null)
                {
                    Logger.Instance.Warn("Proxy is configured");
                }
                // The private policy is loaded here and handed to its holders further down, before
                // any controller starts.
                privatePolicy = PrivatePolicy.Load();

                // Entitlements are loaded and pushed to the product manager before the
                // SuiteTypeMgr feature checks that follow.
                EntitlementMgr.Load(true);
                ProductMgr.Instance.EntitlementMgrUpdate(EntitlementMgr.GetProducts(false, true));

                if (LocalConfig.Instance.DebugEnv)
                {
                    // In debug environments a debug route is created only until the post-install
                    // tasks are marked complete; the router is loaded in either case.
                    if (!LocalConfig.Instance.PostInstallTasksCompleted())
                    {
                        Router.CreateDebugEnvRoute();
                    }
                    Router.Load();
                }
                ExManagementConsoleServices.StartClients();
                //Resolve the controllers
                _controllersList.Add(_gateway);
                // Insertion order here becomes the order of every lifecycle loop, so the gateway
                // starts first and the status change manager last.
                _controllersList.Add(_ipcMgr);
                _controllersList.Add(_eventManager);
                _controllersList.Add(_eventViewer);
                _controllersList.Add(_databaseQueue);
                _controllersList.Add(_taskScheduler);
                _controllersList.Add(_statusChangeManager);

                //Synchronize Policies with the gateway and eventmanger
                Jalvivik.Gateway.Events.EventsMgr.PrivatePolicy = privatePolicy;
                // Only one policy instance is shared among these holders. __onConfigUpdate later
                // swaps in a new one across the same four holders.
                _taskScheduler.PrivatePolicy = privatePolicy;
                _featureWcfService.PrivatePolicy = privatePolicy;
                _accountWcfService.PrivatePolicy = privatePolicy;

                //Set the queue's delegates
                _taskScheduler.runTaskEvent += new RunTaskHandler(_taskScheduler_runTaskEvent);
                // Both handlers are attached before the controllers start in the loop below, so a
                // task run or database store raised during their start-up already reaches this
                // class.
                _databaseQueue._onDatabaseStore += new DatabaseQueue.onDatabaseStore(_databaseQueue__onDatabaseStore);

                //Resolve the wcf featurea handlers
                _wcfImpServices.Add(_featureWcfService);
                _wcfImpServices.Add(_devicesWcfService);
                _wcfImpServices.Add(_clientCallbacksWcfService);

                // Each consumer receives this controller through Set before any of them is
                // attached to an event stream.
                _consumersList = new List<EventConsumerBase>{_updaterConsumer,_avScannerConsumer,_netFltConsumer,
                _contlCntrConsumer,_tuneupConsumer,_backupConsumer,_restoreConsumer, _vpnConsumer, _scamConsumer };
                foreach (var consumer in _consumersList)
                {
                    consumer.Set(this);
                }

                Logger.Instance.Trace("Registering consumers...");
                // The control-center stream is registered in every configuration. With dynamic
                // features off, the other streams, and the web-filter, backup and restore
                // resources, are added only for features the product has.
                _eventManager.RegisterEventStreamByType(Protocol.ControlCenter.Type, _contlCntrConsumer.OnNewEvent);
                if (!LocalConfig.Instance.DynamicFeatures)
                {

                    if (SuiteTypeMgr.Instance.HasAntiVirusFeature)
                    {
                        _eventManager.RegisterEventStreamByType(Protocol.Updater.Type, _updaterConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.AVScanner.ODType, _avScannerConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.AVScanner.RTType, _avScannerConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.AVScanner.DSType, _avScannerConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.ShellScanner.Type, _avScannerConsumer.OnNewEvent);

                        _eventManager.RegisterEventStreamByType(Protocol.AVScanner.PGAType, _avScannerConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.AVScanner.PrivacyType, _avScannerConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.Scam.Type, _scamConsumer.OnNewEvent);
                    }
                    if (SuiteTypeMgr.Instance.HasPartialWebFilteringFeature)
                    {
                        _eventManager.RegisterEventStreamByType(Protocol.NetFilter.ServiceType, _netFltConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.NetFilter.MalPlgType, _netFltConsumer.OnNewEvent);
                    }
                    if (SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                    {
                        ResourceMgr.Instance.AddWebFilterResource();
                        _eventManager.RegisterEventStreamByType(Protocol.NetFilter.ServiceType, _netFltConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.NetFilter.MyKidsType, _netFltConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.NetFilter.MalPlgType, _netFltConsumer.OnNewEvent);
                    }
                    if (SuiteTypeMgr.Instance.HasTuneupFeature)
                    {
                        _eventManager.RegisterEventStreamByType(Protocol.Tuneup.Type, _tuneupConsumer.OnNewEvent);
                    }
                    if (SuiteTypeMgr.Instance.HasBackupFeature)
                    {
                        ResourceMgr.Instance.AddBackupResource();
                        ResourceMgr.Instance.AddRestoreResource();
                        _eventManager.RegisterEventStreamByType(Protocol.Backup.Type, _backupConsumer.OnNewEvent);
                        _eventManager.RegisterEventStreamByType(Protocol.Restore.Type, _restoreConsumer.OnNewEvent);
                    }
                    if (SuiteTypeMgr.Instance.HasVPNFeature)
                    {
                        _eventManager.RegisterEventStreamByType(Protocol.VPN.Type, _vpnConsumer.OnNewEvent);
                    }
                }
                else
                {
                    // With dynamic features on, every stream and resource is registered whatever
                    // the product's feature flags are.
                    _eventManager.RegisterEventStreamByType(Protocol.Updater.Type, _updaterConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.AVScanner.ODType, _avScannerConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.AVScanner.RTType, _avScannerConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.AVScanner.DSType, _avScannerConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.ShellScanner.Type, _avScannerConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.AVScanner.PGAType, _avScannerConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.AVScanner.PrivacyType, _avScannerConsumer.OnNewEvent);

                    _eventManager.RegisterEventStreamByType(Protocol.NetFilter.ServiceType, _netFltConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.NetFilter.MalPlgType, _netFltConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.NetFilter.MyKidsType, _netFltConsumer.OnNewEvent);

                    _eventManager.RegisterEventStreamByType(Protocol.Tuneup.Type, _tuneupConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.Backup.Type, _backupConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.Restore.Type, _restoreConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.VPN.Type, _vpnConsumer.OnNewEvent);
                    _eventManager.RegisterEventStreamByType(Protocol.Scam.Type, _scamConsumer.OnNewEvent);
                    ResourceMgr.Instance.AddWebFilterResource();
                    ResourceMgr.Instance.AddBackupResource();
                    ResourceMgr.Instance.AddRestoreResource();
                }

                Logger.Instance.Trace("Starting controllers...");
                // Gateway event hooks are attached before the controllers start, so malware,
                // web-filtering and config callbacks raised during start-up are handled.
                Jalvivik.Gateway.Events.EventsMgr._onMalwareDetectEventReported += EventsMgr__onMalwareDetectEventReported;
                Jalvivik.Gateway.Events.EventsMgr._onWebFilteringReplicationReported += EventsMgr__onWebFilteringReplicationReported;
                _gateway._onConfigUpdate += __onConfigUpdate;
                foreach (var ctl in _controllersList)
                {
                    // &= evaluates the right side every time, so every controller's OnStart runs
                    // even after one of them returns false.
                    ret &= ctl.OnStart(this);
                }

                Logger.Instance.Trace("Starting IPC...");
                // The IPC manager gets the event manager only after all controllers have started.
                _ipcMgr.Set(_eventManager);
                Logger.Instance.Trace("Starting WCF features...");
                // Feature-service events are hooked before the feature services' own OnStart runs
                // below.
                _featureWcfService._onSecureStatusChangeEvent += _featureWcfService__onSecureStatusChangeEvent;
                _featureWcfService._onEntitlementStatusChanged += featureWcfService__onEntitlementChangeEvent;
                _featureWcfService._ondatabaseStoreRequest += _featureWcfService__ondatabaseStorRequeste;
                EntitlementMgr._onEntitlementSync += EntitlementMgr__onEntitlementSync;

                foreach (var featService in _wcfImpServices)
                {
                    featService.OnStart();
                }

                Logger.Instance.Trace("Hosting WCF services...");
                StartWcfServices();
                // The sign-in hook is attached only after hosting succeeds; a hosting failure
                // leaves it unattached.
                _accountWcfService._onAutheticationSuccess += _accountWcfService__onAutheticationSuccess;

                Logger.Instance.Trace("Reloading Scheduled Tasks and Refreshing security status...");
                _taskScheduler.ReloadScheduledTasks();
                // Post-install work runs once. Trays are launched for anti-virus or suite
                // products, and then the completion flag is set so later starts skip this block
                // and the debug-route creation above.
                if (!LocalConfig.Instance.PostInstallTasksCompleted())
                { 
                    if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                    {
                        OnInstallStartTrays();
                    }
                    LocalConfig.Instance.SetPostInstallTasksCompleted();
                }
                Logger.Instance.Trace("Will notify 'NotifySecCenterStarted'...");
                ExManagementConsoleServices.NotifyConsoles(new string[] { ManagementConsoleServices.onSecCenterStart}, null);

                Logger.Instance.Trace("Registering USB Plugin detector...");
                RegisterUSBDetector();

                // The security status refresh is requested before the scheduler is told the
                // controller is ready.
                _taskScheduler.RequestSecurityStatusRefresh("Controller.OnStart");
                _taskScheduler.SetControllerIsReady();

                MessagesMgr._onMessagesComplete += MessagesMgr__onMessagesComplete;
                // A control-center-started packet is written to the OD listener shared-memory
                // queue, with that queue's name and size and the packet's own channel ID.
                var packet = new GenericPacket(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeControlCenterStarted, Guid.NewGuid().ToString());
                packet.WriteOnceW(Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, packet.channelid);
                refreshDeviceStatus(true);

                _featureWcfService?.OnControllerReady();
                Logger.Instance.Trace("Completed.");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                ret = false;
            }
            // Runs after the try/catch, so the pending-reboot flag is removed whether start-up
            // succeeded or failed.
            SetupHelper.PendingRebootFlag.Delete(true, "CC-OnSchedulerNotify");

            return ret;
        }

        /// <summary>
        /// Shuts down roughly in reverse of OnStart: it raises the global stop flag, stops console
        /// clients, releases USB watchers, stops feature services, closes WCF hosts, stops
        /// controllers and consumers, waits for the caller's threads and tasks, and finally
        /// releases resources and crypto. The result is the AND of the controllers' OnStop results,
        /// or false on an exception.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            Logger.Instance.Trace("The Control Center is stopping...");
            bool ret = true;
            try
            {
                CommonHelper.Stop = true;

                Logger.Instance.Trace("Stopping Event Manager client...");
                ExManagementConsoleServices.StopClients();

                Logger.Instance.Trace("Unreistring USB detectors...");
                UnRegisterUSBDetector();

                Logger.Instance.Trace("Stopping features...");
                foreach (var feat in _wcfImpServices)
                {
                    // Feature services receive the caller's thread and task lists, which are
                    // joined and awaited below.
                    feat.OnStop(threads, tasks);
                }

                Logger.Instance.Trace("Stopping WCF services...");
                StopWcfServices();

                Logger.Instance.Trace("Stopping controllers...");
                foreach (var ctl in _controllersList)
                {
                    ret &= ctl.OnStop(threads, tasks);
                }

                Logger.Instance.Trace("Stopping consumers...");
                foreach (var consumer in _consumersList)
                {
                    consumer.OnStop();
                }
                // The thread waiter drops nulls and then runs up to 30 rounds. In each round it
                // joins every started thread for 5 ms, removes those that finished from the
                // caller's list, and sleeps 1000 ms. Threads never started cannot be joined and
                // remain until the rounds run out, about 30 s plus the join time.
                var taskCmplt = new List<Task>();
                taskCmplt.Add(new Task(() =>
                {
                    Logger.Instance.Trace($"Waiting for {threads?.Count} threads to complete...");

                    threads.RemoveAll(x => x == null);
                    var joined = new List<Thread>();
                    for (var i = 0; i < 30; i++)
                    {
                        joined.Clear();
                        foreach (var thread in threads)
                        {
                            if (thread != null && thread.ThreadState != System.Threading.ThreadState.Unstarted && thread.Join(5))
                            {
                                joined.Add(thread);
                            }
                        }
                        // The caller's list is changed in place, so after shutdown it holds only
                        // the threads that did not finish.
                        threads.RemoveAll(x => joined.Where(y => y == x).Any());
                        if (threads?.Count == 0)
                        {
                            Logger.Instance.Trace("All waiting threads completed.");
                            return;
                        }
                        System.Threading.Thread.Sleep(1000);
                        Logger.Instance.Warn("Still waiting for some threads to complete.");
                    }
                    Logger.Instance.Warn("Attempting to wait all Threads to complete expired.");
                }));
                // The task waiter drops nulls and then gives all tasks 5 ms per round for up to 30
                // rounds, with 1000 ms sleeps in between. Exceptions from WaitAll are swallowed so
                // the loop keeps going.
                taskCmplt.Add(new Task(() =>
                {
                    Logger.Instance.Trace($"Waiting for {tasks?.Count} tasks to complete...");
                     
                    tasks.RemoveAll(x => x == null);
                    bool completed = false;
                    for (var i = 0; i < 30; i ++)
                    {
                        try
                        {
                            try
                            {
                                completed = Task.WaitAll(tasks.ToArray(), 5);
                            }
                            catch { };
                            if (completed)
                            {
                                Logger.Instance.Trace("All waiting tasks completed.");
                                return;
                            }
                            System.Threading.Thread.Sleep(1000);
                            Logger.Instance.Warn("Still waiting for some tasks to complete.");
                        }
                        catch { };
                    }
                    Logger.Instance.Warn("Attempting to wait all Tasks to complete expired.");
                }));

                // Both waiters run at once, and the outer wait is capped at 30000 ms. Returning
                // from WaitAll on that timeout does not stop the waiters, which run until their
                // own rounds end.
                taskCmplt.ForEach(x => { x.Start(); });
                try
                {

                    Task.WaitAll(taskCmplt.ToArray(), 30000);
                }
                catch (System.Exception) { }
                // Resources and crypto are released only after the waits, so threads still
                // finishing within the window can use them.
                ResourceMgr.Instance.DeInit();
                CryptoHelperOnceV2.Instance.DeInit();
                Logger.Instance.Trace("Completed.");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Feature services resume first and their results are ignored. Controllers follow, and
        /// their results are ANDed into the return value.
        /// </summary>
        public bool OnEarlyResume()
        {
            Logger.Instance.Trace("The Control Center is early resumming...");
            bool ret = true;
            try
            {
                Logger.Instance.Trace("Resuming early features...");
                foreach (var feat in _wcfImpServices)
                {
                    feat.OnEarlyResume();
                }

                Logger.Instance.Trace("Resuming early controllers...");
                foreach (var ctl in _controllersList)
                {
                    ret &= ctl.OnEarlyResume();
                }

                Logger.Instance.Trace("OnEarlyResume Completed.");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("OnEarlyResume Error - " + ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Same order and result handling as OnEarlyResume: features first with results ignored,
        /// then controllers with results ANDed.
        /// </summary>
        public bool OnResume()
        {
            Logger.Instance.Trace("The Control Center is resumming..."); ;
            bool ret = true;
            try
            {
                Logger.Instance.Trace("Resuming features...");
                foreach (var feat in _wcfImpServices)
                {
                    feat.OnResume();
                }

                Logger.Instance.Trace("Resuming controllers...");
                foreach (var ctl in _controllersList)
                {
                    ret &= ctl.OnResume();
                }

                Logger.Instance.Trace("Completed.");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                ret = false;
            }
            return ret;
        }

        public bool OnSuspend()
        {
            Logger.Instance.Trace("The Control Center is suspending...");
            bool ret = true;
            try
            {
                // Before suspending, every session running the event viewer gets a terminate
                // request through a named event whose name is the request prefix followed by the
                // session ID, e.g. the prefix plus "2" for session 2.
                int[] activeSessionsIDs = ProcessHelper.GetAppSessionsIDs(GlobalVar.EventViewerName, true);
                foreach (int sid in activeSessionsIDs)
                {
                    Events.SignalNamedEvent(GlobalVar.REQUEST_TERMINATE_EVENT_VIEWER + sid);
                }

                Logger.Instance.Trace("Suspending features...");
                foreach (var feat in _wcfImpServices)
                {
                    feat.OnSuspend();
                }

                Logger.Instance.Trace("Suspending controllers...");
                foreach (var ctl in _controllersList)
                {
                    ret &= ctl.OnSuspend();
                }

                Logger.Instance.Trace("Completed.");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Forwards every session change to the feature service. Active sessions are logged on
        /// logon and unlock, and on logon the gateway's message sync runs on a background task so
        /// the service's session callback is not held up.
        /// </summary>
        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Logger.Instance.Trace(String.Format("Controller OnSessionChange invoked, reason:{0}, sessionID:{1}.", changeDescription.Reason, changeDescription.SessionId));

            if(_featureWcfService != null)
            {
                _featureWcfService.OnSessionChange(changeDescription);
            }
            if (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                ProcessHelper.LogActiveSessions();
            }
            if(changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                new Task(() => {
                    _gateway?.SyncMessages("Controller OnSessionChange - Logon");
                }).Start();
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                ProcessHelper.LogActiveSessions();
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Uploads malware detections not yet marked as reported, from the anti-virus database and
        /// then the malware-plugin database, when the policy allows malware-info events. Each
        /// database gets up to three chunks of up to 50 packets, so at most 150 per database per
        /// call. The lock keeps two scheduler runs from submitting the same rows at once.
        /// </summary>
        public void DeliverMalwareQueuedEvents()
        {
            try
            {
                EventsMgr.GetPolicyProperties(out bool sendTelemEvents, out bool sendWebFltEvents, out bool sendMalwareInfoEvents, out bool CloudBlockListEnabled);

                if (sendMalwareInfoEvents)
                {
                    var dbLst = new List<string> { CommonDAL.AntiVirusDataBaseFilePath, CommonDAL.MalwarePluginDataBaseFilePath };
                    lock (this)
                    {
                        foreach (var db in dbLst)
                        {
                            for (var dbItem = 0; dbItem < 3; dbItem++)
                            {
                                var undeliveredMalwareEvents = AntiVirusDAL.GetPacketsByNotAttributeLimitCount(DBAttribute.MalwareReported
                                    , 50, true, dbPath: db);
                                // An empty chunk ends that database early, so a database with 70
                                // pending rows takes two chunks and stops at the third lookup.
                                if (undeliveredMalwareEvents.Count <= 0)
                                {
                                    break;
                                }

                                // Chunks after the first wait 1000 ms first, and each of the first
                                // two chunks waits another 500 ms after its update. Three full
                                // chunks therefore add about 3 s.
                                if (dbItem > 0)
                                {
                                    Thread.Sleep(1000);
                                }

                                // Only the IDs that SubmitMalwareEvents returns are marked
                                // MalwareReported. Rows it does not return stay unmarked and are
                                // picked up again by a later call.
                                var MalwareDetectionIDs = Jalvivik.Gateway.Events2.EventsMgr2.SubmitMalwareEvents(undeliveredMalwareEvents.Select(x => x.Key).ToList());

                                var dbMalwareDetectionIDs = new List<KeyValuePair<string, DBAttribute>>();
                                MalwareDetectionIDs.ForEach(x => dbMalwareDetectionIDs.Add(new KeyValuePair<string, DBAttribute>(x, DBAttribute.MalwareReported)));
                                var res = AntiVirusDAL.UpdateAttribute(dbMalwareDetectionIDs, false, databasePath: db);
                                Logger.Instance.Trace(String.Format("{0} malware attributes were modified, chunk:{1} out of:{2}", res, dbItem, 3));
                                if (dbItem + 1 != 3)
                                {
                                    Thread.Sleep(500);
                                }
                            }
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("DeliverQueuedEvents Error - " + ex.Message, true);
            }
        }

        public void DeliverProductQueuedEvents()
        {
            // With telemetry allowed, product and tuneup events are submitted. Otherwise both
            // queues are cleaned, so events are dropped rather than kept for later.
            EventsMgr.GetPolicyProperties(out bool sendTelemEvents, out bool sendMalwareInfoEvents, out bool sendWebFltEvents, out bool CloudBlockListEnabled);

            if (sendTelemEvents)
            {
                EventsMgr2.SubmitProductEvents();
                EventsMgr2.SubmitTuneupEvents();
            }
            else
            {
                EventsMgr2.CleanProductEvents();
                EventsMgr2.CleanTuneupEvents();
            }
        }

        /// <summary>
        /// Called once per scheduler task run, before the sub-controllers. Each check is
        /// independent, so one callback type can trigger several actions. SMB products send the
        /// policy and submission callbacks through syncPolicies, while other products deliver
        /// queued malware and telemetry directly. The twenty-four-hour timer starts log cleanup on
        /// a background task.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
            if (args.CBType == CBType.ON_START_UP)
            {
                NotificationCenter.Instance.DeletePendingReboot();
            }
            if (args.CBType == CBType.UPDATE_SECURITY_STATUS)
            {
                // The controller's ToString() result is passed as the tray-status sender and
                // appears in the tray log line.
                SetTrayStatus(ToString());
            }
            // The six-hour timer always checks the enable-protection messages. The twelve-hour
            // timer does so only when EnabelProtctionIPMSchedular is set.
            if ((args.CBType == CBType.SIX_HOURS_TIMER) || (LocalConfig.EnabelProtctionIPMSchedular && args.CBType == CBType.TWELVE_HOURS_TIMER))
            {
                if (_featureWcfService != null)
                {
                    if (SuiteTypeMgr.Instance.HasAntiVirusFeature)
                    {
                        _featureWcfService.ShouldGenerateEnableProtectionIPM(ProductType.SuiteProduct, FeatureType.AntiVirusFeature, EntitlementComp.AM);
                        _featureWcfService.ShouldGenerateEnableProtectionIPM(ProductType.SuiteProduct, FeatureType.MalwarePluginFeature, EntitlementComp.AM);
                    }
                    if(SuiteTypeMgr.Instance.HasVPNFeature && LocalConfig.Instance.SupportWifiDetectorEnableProtectionIPM)
                    {
                        _featureWcfService.ShouldGenerateEnableProtectionIPM(ProductType.SuiteProduct, FeatureType.VPNFeature, EntitlementComp.VPN);
                    }
                }
            }
            if (args.CBType == CBType.ONE_HOUR_TIMER)
            {
                refreshDeviceStatus(true);
            }
            if (LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct))
            {
                if (args.CBType == CBType.GET_POLICIES || args.CBType == CBType.RAW_SUBMIT_TELEMETRY ||
                    args.CBType == CBType.SUBMIT_MALWARES || args.CBType == CBType.SUBMIT_WEB_FLT_EVENTS ||
                    args.CBType == CBType.GET_POLICIES_RTW_ONLY)
                {
                    EventsMgr.GetPolicyProperties(out bool sendTelemEvents, out bool sendWebFltEvents, out bool sendMalwareInfoEvents, out bool CloudBlockListEnabled);
                    // Each SMB callback is synced on its own, as a one-element list holding just
                    // this callback type, with the policy flags read at this moment.
                    syncPolicies("Controller.OnSchedulerNotify", new List<CBType>() { args.CBType }, sendTelemEvents, sendWebFltEvents, sendMalwareInfoEvents, CloudBlockListEnabled);
                }
            }
            else
            {
                if (args.CBType == CBType.SUBMIT_MALWARES)
                {
                    DeliverMalwareQueuedEvents();
                }
                if (args.CBType == CBType.RAW_SUBMIT_TELEMETRY)
                {
                    DeliverProductQueuedEvents();
                }
            }

            if (args.CBType == CBType.TWENTY_FOUR_HOURS_TIMER)
            {
                // Cleanup runs in three independent groups, each in its own try. History, updater
                // and cawsc2 logs under the logger root and its subfolders are deleted 3 days
                // after creation, as are utility temp files at the top level of the stored-data
                // temp folder. Utility logs under the stored-data log folder are deleted after 8
                // days. The test is >=, so a file created 3.0 days ago is deleted and one created
                // 2.9 days ago is kept.
                new Task(() =>
                {
                    int cnt = 0;
                    string[] flist = null;
                    try
                    {
                        List<string> filesLst = new List<string>();
                        filesLst.Add("*.history.*");//for all policies and controllers//
                        filesLst.Add("updater_*log");
                        filesLst.Add("cawsc2*.log");

                        foreach (string logFiles in filesLst)
                        {
                            try
                            {
                                cnt = 0;
                                flist = Directory.GetFiles(Directories.GetLoggerRootFolder(), logFiles, SearchOption.AllDirectories);
                                if (flist != null)
                                {
                                    foreach (var f in flist)
                                    {
                                        if ((DateTime.Now - File.GetCreationTime(f)).TotalDays >= 3)
                                        {
                                            try
                                            {
                                                // Files that cannot be deleted, e.g. because they
                                                // are in use, are skipped silently and not counted.
                                                File.Delete(f);
                                                cnt++;
                                            }
                                            catch (System.Exception) { }
                                        }
                                    }
                                }
                                if (cnt > 0)
                                {
                                    Logger.Instance.Warn(String.Format("{0} '{1}' files were deleted.", cnt, logFiles));
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Instance.Error("Controller CBType.TWENTY_FOUR_HOURS_TIMER Error - " + ex.Message);
                            }
                        }

                    }
                    catch (System.Exception) { }
                    try
                    {
                        // The pattern is the utility name without extension plus ".tmp*", e.g.
                        // "util.exe" gives "util.tmp*".
                        string errList = Path.GetFileNameWithoutExtension(GlobalVar.JalvivikUtilityName) + ".tmp*";
                        flist = Directory.GetFiles(Directories.GetStoredDataTempFolder(), errList, SearchOption.TopDirectoryOnly);
                        if (flist != null)
                        {
                            cnt = 0;
                            foreach (var f in flist)
                            {
                                if ((DateTime.Now - File.GetCreationTime(f)).TotalDays >= 3)
                                {
                                    try
                                    {
                                        File.Delete(f);
                                        cnt++;
                                    }
                                    catch (System.Exception) { }
                                }
                            }
                            if (cnt > 0)
                            {
                                Logger.Instance.Warn(String.Format("{0} '{1}' files were deleted.", cnt, errList));
                            }
                        }

                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance.Error("Controller CBType.TWENTY_FOUR_HOURS_TIMER Error - " + ex.Message);
                    }
                    try
                    {
                        List<string> logsLst = new List<string>();
                        // The pattern is the utility name without extension plus "_*.log", matched
                        // in every subfolder.
                        logsLst.Add(Path.GetFileNameWithoutExtension(GlobalVar.JalvivikUtilityExName) + "_*.log");

                        foreach (string logFiles in logsLst)
                        {
                            try
                            {
                                cnt = 0;
                                flist = Directory.GetFiles(Directories.GetStoredDataLogFolder(), logFiles, SearchOption.AllDirectories);
                                if (flist != null)
                                {
                                    foreach (var f in flist)
                                    {
                                        if ((DateTime.Now - File.GetCreationTime(f)).TotalDays >= 8)
                                        {
                                            try
                                            {
                                                File.Delete(f);
                                                cnt++;
                                            }
                                            catch (System.Exception) { }
                                        }
                                    }
                                }
                                if (cnt > 0)
                                {
                                    Logger.Instance.Warn(String.Format("{0} '{1}' files were deleted.", cnt, logFiles));
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Instance.Error("Controller CBType.TWENTY_FOUR_HOURS_TIMER Error - " + ex.Message);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance.Error("Controller CBType.TWENTY_FOUR_HOURS_TIMER Error - " + ex.Message);
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Sends the device's feature statistics to the gateway. entitlements stays null, and the
        /// freshly created, empty featureBinStatus is turned into null by the count check, so
        /// UpdateDevice receives only the statistics and the upload flag. Callers pass true at
        /// start-up and on the hourly timer, and false after a system entitlement message.
        /// </summary>
        public void refreshDeviceStatus(bool uploadCloud)
        {
            try
            {
                Logger.Instance.Trace(String.Format("refreshDeviceStatus uploadCloud:{0} Invoked.", uploadCloud));
                var deviceFtatsList = _featureWcfService?.GetFeaturesStatistics(GlobalVar.Device);
                Dictionary<EntitlementComp, EntitlementFeature> entitlements = null;
                var featureBinStatus = new Dictionary<FeatureType, ReportLine>();
                featureBinStatus = featureBinStatus?.Count() == 0 ? null : featureBinStatus;
                _gateway?.UpdateDevice(deviceFtatsList, entitlements, featureBinStatus, uploadCloud);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("refreshDeviceStatus Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the cloud sync steps named in cbTypes, gated by the telemetry, events, malwares and
        /// policies flags. It returns false without doing anything when only a cached token exists
        /// or the auth token is empty. Each step after that catches its own errors, so true means
        /// the gates passed, not that every step succeeded.
        /// </summary>
        public bool syncPolicies(string by, List<CBType> cbTypes, bool telemetry, bool events, bool malwares, bool policies)
        {
            try
            {
                Logger.Instance.Trace($"syncPolicies - invoked by:{by}: cbTypes:{string.Join<CBType>(":", cbTypes)}, " +
                    $"telemetry:{telemetry}, events:{events}, malwares:{malwares}, policies:{policies}");
                if (EntitlementMgr.CachedAuthToken)
                {
                    Logger.Instance.Trace("syncPolicies - invoked by:" + by + ": Ignoring all tasks since only cached token is available.");
                    return false;
                }
                if (string.IsNullOrEmpty(EntitlementMgr.AuthToken))
                {
                    Logger.Instance.Trace("syncPolicies - invoked by:" + by + ": Ignoring all tasks since auth-token is empty.");
                    return false;
                }

                // Both telemetry steps run only when HasAnyComponentNotExpired returns false, in
                // addition to the telemetry flag and the matching callback type.
                if (telemetry && cbTypes.Contains(CBType.RAW_SUBMIT_TELEMETRY) && !EntitlementMgr.HasAnyComponentNotExpired())
                {
                    EventsMgr.SubmitTelemetryData();
                }
                if (telemetry && cbTypes.Contains(CBType.GET_POLICIES) && !EntitlementMgr.HasAnyComponentNotExpired())
                {
                    EventsMgr.SyncNodeInfoChange();
                }

                if (malwares && SuiteTypeMgr.Instance.HasAntivirusOrSuite && cbTypes.Contains(CBType.SUBMIT_MALWARES))
                {
                    try
                    {
                        // Redelivery needs an unexpired AM component and no redelivery already
                        // running. Undelivered events from the anti-virus database come first,
                        // followed by those from the malware-plugin database, in one list.
                        if (!EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM) && !EventsMgr.RedeliverQueuedEventsInProgress)
                        {
                            var ret = AntiVirusDAL.GetUndeliveredMalwareEvents();
                            ret.AddRange(AntiVirusDAL.GetUndeliveredMalwareEvents(CommonDAL.MalwarePluginDataBaseFilePath));
                            EventsMgr.RedeliverQueuedEvents(ret);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance.Error("syncPolicies - Controller CBType.SUBMIT_MALWARES Error - " + ex.Message);
                    }
                }
                if (events && SuiteTypeMgr.Instance.HasFullWebFilteringFeature && cbTypes.Contains(CBType.SUBMIT_WEB_FLT_EVENTS))
                {
                    try
                    {
                        if (!EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.PR)
                            && !EventsMgr.WebFltEventsSubmissionInProgress)
                        {
                            var privatPol = EventsMgr.PrivatePolicy;
                            // History is limited to WebFltEventsMaxItems records no older than
                            // WebFltEventsReportDurationDays. With 7 days, for example, the cutoff
                            // is now minus 7 days, converted to a time_t value.
                            var history = MyKidsDAL.GetHistoryRecords("*", privatPol.WebFltEventsMaxItems,
                                CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-privatPol.WebFltEventsReportDurationDays)),
                                4, "0");
                            EventsMgr.SubmitWebFltBlockedEvents(ProductType.SuiteProduct, history);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance.Error("syncPolicies - Controller CBType.SUBMIT_WEB_FLT_EVENTS Error - " + ex.Message);
                    }
                }
                // Syncs policies from the cloud and builds the details text for the optional
                // tracker dialog. The warnings set details with =, not +=, so a later warning
                // replaces an earlier one before the sync context is appended.
                if (cbTypes.Contains(CBType.GET_POLICIES_RTW_ONLY))
                {
                    string context = string.Empty;
                    string details = string.Empty;
                    bool isSyncd = false;
                    var changedPolicies = new List<string>();
                    try
                    {
                        if (SuiteTypeMgr.Instance.HasAntivirusOrSuite && EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM))
                        {
                            details = "\r\nWarnning: Subscription Expired.\r\n";
                        }
                        if (string.IsNullOrEmpty(EntitlementMgr.AuthToken))
                        {
                            details = "\r\nWarnning: Auth Token is Empty.\r\n";
                        }
                        if (EntitlementMgr.CachedAuthToken)
                        {
                            details = "\r\nWarnning: Cached Auth Token is being used, it may be expired by now.\r\n";
                        }

                        if (!EntitlementMgr.HasAnyComponentNotExpired()) 
                        {
                            // The private policy, and the common policy when the policies flag is
                            // set, are synced only when HasAnyComponentNotExpired returns false.
                            // Each successful sync adds its name to changedPolicies.
                            isSyncd = _gateway.SyncPrivatePolicies(out context);
                            details += context;
                            if (isSyncd)
                            {
                                changedPolicies.Add("PrivatePolicy");
                            }
                            if (policies)
                            {
                                isSyncd = _gateway.SyncCommonPolicies(out context);
                            }
                            details += context;
                            if (isSyncd)
                            {
                                changedPolicies.Add("CommonPolicy");
                            }
                        }
                        if (policies && SuiteTypeMgr.Instance.HasAntivirusOrSuite && !EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM))
                        {
                            // The malware policy needs an anti-virus or suite product with an
                            // unexpired AM component. The web-filtering policy below needs full
                            // web filtering with an unexpired PR component.
                            isSyncd = _gateway.SyncMalwarePolicies(out context);
                            details += context;
                            if (isSyncd)
                            {
                                changedPolicies.Add("MalwarePolicy");
                            }
                        }

                        if (policies && SuiteTypeMgr.Instance.HasFullWebFilteringFeature && !EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.PR))
                        {
                            isSyncd = _gateway.SyncWebFilteringPolicies(out context);
                            details += context;

                            if (isSyncd)
                            {

                                changedPolicies.Add("WebFilteringPolicy");
                            }
                        }
                        // Any changed policy makes the suite's management console re-read its
                        // secure status.
                        if (changedPolicies.Count() > 0)
                        {
                            Logger.Instance.Trace("syncPolicies - Some policies have changed:" + Jalvivik.Common.NewtonsoftHelper.SerializesObject(changedPolicies) + ", Refreshing MC security status.");
                            ExManagementConsoleServices.NotifyConsole(new List<ProductType> { ProductType.SuiteProduct }, new string[] { ManagementConsoleServices.secureStatusChanged}, null);
                        }
                        if (LocalConfig.Instance.PoliciesTrackerDialog)
                        {
                            // A manual sync with nothing to report still shows "Policies are up to
                            // date". Other syncs show the dialog only when there is detail text.
                            if (by.Contains(GlobalVar.ManualSync) && string.IsNullOrEmpty(details))
                            {
                                details = "\r\nPolicies are up to date.";
                            }
                            if (!string.IsNullOrEmpty(details))
                            {
                                // Double quotes in the details are turned into single quotes
                                // before the text is wrapped in GlobalVar._slash and put on the
                                // messenger's command line, which is then run in the logged-on
                                // user's session.
                                details = GlobalVar._slash + "Policies Sync Information:\r\n" + details.Replace("\"", "'") + GlobalVar._slash;
                                var arguments = SetupArgs.noSingleInstacneCheck + " " + SetupArgs.showMessageDialog + " " + details;
                                int suiteSessionID = -1;
                                ProcessHelper.ExecuteAsLoggedUserEx(Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName), arguments, 0, out suiteSessionID, true, 0, -1);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance.Error("syncPolicies - Controller CBType.SUBMIT_WEB_FLT_EVENTS Error - " + ex.Message);
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("syncPolicies - by " + by + ", Error:" + ex.Message);
            }
            return false;
        }

        #endregion

    }
}
