/*
 * Decides which feature objects apply to each product under the current entitlement, keeps their
 * enabled or disabled state in step with it, and tells subscribers when entitlement or secure
 * status changes. An entitlement sync is handled on a thread-pool worker: it compares the
 * product's entitled-feature count with the stored count, re-runs _enableDisableFeatures (which
 * asks _getApplicableBaseFeatures for every owned product), checks each enabled feature's own
 * entitlement, and if anything changed calls OnEntitlementStatusChange on every feature and raises
 * _onEntitlementStatusChanged. Feature secure-status changes are logged and forwarded to
 * _onSecureStatusChangeEvent on the thread pool with a copied status object.
 * ShouldGenerateEnableProtectionIPM runs a chain of checks before pushing an enable-protection
 * in-product message. _WSABridgeHelper runs a separate utility process and exchanges a string
 * dictionary with it through a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using static Jalvivik.ObjectModule.Protocol;
using RemediationCommand = Jalvivik.ObjectModule.Net.RemediationCommand;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;

namespace Jalvivik.ControlCenter.Net
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public partial class FeaturesService : IFeaturesService, IBaseProduct
    {
        private bool _suspended;
        private bool _ready;
        private bool _productUpdatesRunning;
        /// <summary>
        /// Feature instances handed out by _getApplicableBaseFeatures. Any of them may be null
        /// there, because that method strips null entries from its result.
        /// </summary>
        private Jalvivik.Features.ProductSuiteFeature _productSuiteFeature;
        private Jalvivik.Features.ProductBackupSAFeature _productBackupSAFeature;
        private Jalvivik.Features.ProductTuneupSAFeature _productTuneupSAFeature;
        private Jalvivik.Features.BackupSAFeature _backupSAFeature;
        private Jalvivik.Features.TuneupSAFeature _tuneupSAFeature;
        private Jalvivik.Features.VulnerabilitySAFeature _vulnerabilitySAFeature;
        private Jalvivik.Features.AntiVirusFeature _avFeature;
        private Jalvivik.Features.AntiVirusAVCFeature _avcFeature;
        private Jalvivik.Features.MyKidsFeature _myKidsFeature;
        /// <summary>
        /// Read by _isSSLScanningGloballyOn. For the Suite product _getApplicableBaseFeatures can
        /// add it twice: once with the firewalls and once with the antivirus features.
        /// </summary>
        private Jalvivik.Features.MalwarePluginFeature _malwarePlgFeature;
        private Jalvivik.Features.PrivateWindowsFirewallFeature _privateFireWall;
        private Jalvivik.Features.PublicWindowsFirewallFeature _publicFireWall;
        private Jalvivik.Features.DomainWindowsFirewallFeature _domainFireWall;
        private Jalvivik.Features.TuneupFeature _tuneupFeature;
        private Jalvivik.Features.VulnerabilityFeature _vulnerabilityFeature;
        private Jalvivik.Features.BackupFeature _backupFeature;
        private Jalvivik.Features.RestoreFeature _restoreFeature;
        private Jalvivik.Features.RestoreSAFeature _restoreSAFeature;
        /// <summary>
        /// Read with ?. in ShouldGenerateEnableProtectionIPM, so the VPN gate there is skipped
        /// while it is null.
        /// </summary>
        private Jalvivik.Features.VPNFeature _vpnFeature;
        private Jalvivik.Features.PasswordManagerFeatureFeature _passwordManagerFeature;
        private Jalvivik.Features.IdentityManagerFeature _identityManagerFeature;
        private bool _stopped;
        private System.Threading.Tasks.Task _secureAllTask;
        private System.Threading.Tasks.Task _onUserLogonTask;
        private System.Threading.CancellationTokenSource _sourceTokenUserLogon;
        private bool _privayFeatureSupported;
        private Jalvivik.ObjectModule.Backup.BackupSDKType _backupSDKType;
        private int _totalNotificationErrros;
        private int _toalNotificationWarnings;

        /// <summary>
        /// Raised from a thread-pool worker with a copy of the FeatureStatus, which is cleared
        /// after the handlers return, so handlers must not keep it.
        /// </summary>
        public event secureStatusChanged _onSecureStatusChangeEvent;

        /// <summary>
        /// Raised at the end of an entitlement sync, and only when some feature's state or
        /// entitlement was found to have changed.
        /// </summary>
        public event entitlementStatusChanged _onEntitlementStatusChanged;

        public event databaseStorRequest _ondatabaseStoreRequest;

        /// <summary>
        /// Pushes an enable-protection in-product message for the antivirus, malware plugin or VPN
        /// feature, and only after every gate passes in turn: the VPN conditions, live entitlement,
        /// the "high" notification level, the alerter, no message already holding the same group
        /// ID, and (for malware and VPN) the message not having been dismissed. Every exception,
        /// including the ones thrown here on purpose, is caught and logged, so the caller never
        /// sees one.
        /// </summary>
        public void ShouldGenerateEnableProtectionIPM(ProductType productType, FeatureType featureType, Jalvivik.ObjectModule.Entitlement.EntitlementComp component)
        {
            try
            {
                // Thrown on purpose but caught by the outer catch, so an unknown feature type only
                // produces a log line.
                if( featureType == FeatureType.UnknownFeature)
                {
                    throw new ArgumentNullException("Invalid Feature type.");
                }

                //
                //By VPN feature logic, if this is an enable login level VPN we do NOT want to show enable protection IPM but if Feature level is full VPN it should be displayed
                //(BIGFIX-61663).
                if (featureType == FeatureType.VPNFeature)
                {                    
                   // Compared with == false, so a null _vpnFeature gives null, which is not false,
                   // and the method goes on; it stops only when the VPN feature exists and reports
                   // its conditions as not met.
                   if(_vpnFeature?.WifiDetectorFeatureConditionsMet(EntryPointID.ShouldGenerateEnableProtectionIPM.ToString()) == false)
                    {
                        return;
                    }                    
                }

                //
                // test if commponent is entitled during our call so the most current entitlement data can be used.
                //
                if (!Jalvivik.Gateway.Entitlement.EntitlementMgr.IsEntitled(productType, component, string.Format("{0}-{1}", featureType, EntryPointID.ShouldGenerateEnableProtectionIPM), false, out string entEx))
                {
                    // The entitlement check is made live at call time under the key
                    // "<featureType>-ShouldGenerateEnableProtectionIPM", for example
                    // "VPNFeature-ShouldGenerateEnableProtectionIPM".
                    return;
                }

                // Notification level for this entry point must match "high"; any other level drops
                // the message silently.
                if (!CommonHelper.IsNotificationLevelMatch(EntryPointID.ShouldGenerateEnableProtectionIPM.ToString(), "high"))
                {
                    return;
                }

                //
                // check to see if we should alert for a feature before telling the server
                //
                if (!ProtectionStatusAlerter.ShouldAlert(featureType))
                {
                    return;
                }
                // The feature is marked as alerted before the later checks run, so if a message is
                // already showing, the message is dismissed, or the type is unsupported, it still
                // stays marked.
                ProtectionStatusAlerter.SetAlerted(featureType);

                string id = "";
                // Never assigned afterwards, so the message always goes out with an empty
                // Category.
                var cat = "";

                // Only these three feature types have a scheduled ID. Any other type throws, and
                // the outer catch logs it, after SetAlerted has already run.
                if (featureType == FeatureType.AntiVirusFeature)
                {
                    id = ObjectModule.Protocol.Schedular.AVEnableProtectionIPMScheduledID;
                }
                else if (featureType == FeatureType.MalwarePluginFeature)
                {
                    id = ObjectModule.Protocol.Schedular.MalPlgEnableProtectionIPMScheduledID;
                }
                else if (featureType == FeatureType.VPNFeature)
                {
                    id = ObjectModule.Protocol.Schedular.VPNEnableProtectionIPMScheduledID;
                }
                else
                {
                    throw new InvalidOperationException($"Feature type:{featureType} not supported");
                }

                //
                // see if this IPM is already being displayed by another IPM
                // if this IPM was dismissed, we still want to not show it again because maybe it was dismissed by another IPM
                //
                if (Gateway.MessagesMgr.FindIPMByGroupIDV2(id) != null)
                {
                    // The pushed message uses id as both ID and GroupID, so a message left by an
                    // earlier call for the same feature is found here and the new one is not
                    // pushed.
                    Logger.Instance.Warn($"FeatureService ShouldGenerateEnableProtectionIPM - IPM:{id} is already being shown by other IPM, ignoring it");
                    return;
                }

                // Stays null only in the branch that throws, so line is set whenever the push
                // below is reached.
                ObjectModule.ReportLineNotificationCenter line = null;
                if (featureType == FeatureType.AntiVirusFeature)
                {
                    // Antivirus uses the error notification with the webshield remediation
                    // command, and unlike the two warning cases it is not checked for dismissal.
                    line = ObjectModule.NotificationCenter.NotificationBuilder.FeatureError.GetErrorNotification(
                            productType: ProductType.SuiteProduct
                            , featureType: featureType
                            , remediationCommand: RemediationCommand.WEBSHIELD_NEEDS_ENABLING);
                }
                else if (featureType == FeatureType.MalwarePluginFeature || featureType == FeatureType.VPNFeature)
                {
                    // The text is always built for SuiteProduct, but the dismissal check below
                    // uses the caller's productType.
                    line = ObjectModule.NotificationCenter.NotificationBuilder.FeatureWarning.GetEnableProtectionWarningNotification(ProductType.SuiteProduct, featureType);
                    if (ObjectModule.NotificationCenter.NotificationCenter.Instance.IsDismissed(productType, line.ID, true))
                    {
                        Logger.Instance.Warn($"FeatureService ShouldGenerateEnableProtectionIPM - FeatureType:{featureType} , message id:{line.ID} is dismissed.");
                        return;
                    }
                }
                else
                {
                    throw new NotSupportedException($"Feature {featureType} is not supported.");
                }

                //
                // this IPM can be customized to display certain actions for certain features specifically
                //
                var result = ObjectModule.ResourceMgr.Instance.GetValue("JID_DontShowNextTime");

                // ID and GroupID are both the scheduled ID. The single-instance event name joins
                // id, the feature name and "_ENABLE_PROTECTION_IPM", e.g.
                // "<id>_VPNFeature_ENABLE_PROTECTION_IPM". The three buttons are
                // don't-show-next-time, enable (using the notification's button text) and an OK
                // dismiss. PrivateData is sent as JSON.
                Gateway.MessagesMgr.PushV2(new ObjectModule.Messages.InProductMessageV2()
                {
                    ID = id,
                    GroupID = id,
                    EventType = ObjectModule.Messages.EventType.ShowEnableProtection,
                    Category = cat,
                    ProductType = productType,
                    FeatureType = featureType,
                    DialogTitle = GlobalVar.PRODUCT_NAME,
                    DialogSubtitle = line.Title,
                    ShowTime = true,
                    Time = DateTime.Now,
                    ShowCloseButton = true,
                    Message = line.Text,
                    Severity = line.Severity,
                    SingleInstanceNamedEvent = CommonHelper.GetMessengerSingleInstanceEventName(id + "_" + featureType + "_ENABLE_PROTECTION_IPM"),
                    PrivateData = new ObjectModule.Messages.Types.ShowEnableProtectionIPM()
                    {
                        UIItems = new List<ObjectModule.Messages.UIItem>() {
                                new ObjectModule.Messages.UIItem(){ ID = Jalvivik.ObjectModule.Messages.ActionID.DontShowNextTime, Text = result},
                                new ObjectModule.Messages.UIItem(){ ID = Jalvivik.ObjectModule.Messages.ActionID.EnableProtection, Text = line.ButtonName },
                                new ObjectModule.Messages.UIItem(){ ID = Jalvivik.ObjectModule.Messages.ActionID.Dismiss, Text = ResourceMgr.Instance.GetValue("JID_OK") }
                            }
                    }.ToJson()
                });
            }
            catch (Exception e)
            {
                // Logs the product and feature types so a dropped message can be traced; nothing
                // is rethrown.
                Jalvivik.Common.Logger.Instance.Error($"ShouldGenerateEnableProtectionIPM Error - {e.Message}, productType:{productType}, FeatureType:{featureType}", true);
            }
        }

        /// <summary>
        /// Runs the utility executable that sits beside the current process, passing the command
        /// name, the bridge DLL path, an output file path and args. It then reads that file back
        /// into dic as a string dictionary and returns a code. The return value is the process exit
        /// code, but it becomes 3 if the file cannot be read or yields no entries, and it stays 3
        /// if a failure happens before the exit code is stored. For example, exit code 2 with
        /// output {"k":"v"} returns 2, while exit code 2 with output {} returns 3.
        /// </summary>
        private int _WSABridgeHelper(OperationPacket.OperationID id, string operationCommand, string args, out Dictionary<string, string> dic)
        {
            // Assigned first so the out parameter is set even when an exception is thrown before
            // the file is read.
            dic = new Dictionary<string, string>();
            string outputPath = "";
            bool bIntialRetCode = (id == OperationPacket.OperationID.WIN10_WIDGETS || id == OperationPacket.OperationID.WIDGET) ? true : false;
            // The value returned unless the exit code is stored below.
            int wsaRetCode = 3;

            try
            {
                // Full path of the bridge DLL inside the install folder that Directories reports,
                // passed to the utility as its first path argument.
                var webRootPath = Path.Combine(Directories.GetWebrootInstallFolder(), Jalvivik.Common.GlobalVar.WRTDBridgeDllName);

                // Writes the serialized empty dictionary with operationCommand + "()" as the
                // second argument. The returned path is given to the utility and later read back,
                // so the same file serves as its output.
                outputPath = Common.CommonHelper.SaveEncryptedFile(Common.NewtonsoftHelper.SerializesObject(dic), operationCommand + "()");

                Logger.Instance.Trace($"WSABridgeHelper Execute {operationCommand} Operation - Invoking {operationCommand}() now via the utility tool, WRTD.dll path:{webRootPath}...");

                var sw = Stopwatch.StartNew();
                bool bRetCode = false;
                int exitCode = -1;
                // The arguments are operationCommand, then the DLL path and the output path, each
                // wrapped in GlobalVar._slash, then args, all separated by spaces. The call passes
                // -1 and runs the process with a hidden window.
                bRetCode = ProcessHelper.ExecuteProcess(Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), GlobalVar.JalvivikUtilityExName), operationCommand + " " + GlobalVar._slash + webRootPath + GlobalVar._slash + " " + GlobalVar._slash + outputPath + GlobalVar._slash + " " + args, out exitCode, -1, ProcessWindowStyle.Hidden);
                sw.Stop();

                Logger.Instance.Trace($"WSABridgeHelper Execute {operationCommand} Operation - {operationCommand}(...) completed, bRetCode:{bRetCode}, exit code:{exitCode}, Time elapsed:{sw.ElapsedMilliseconds} MS.");

                try
                {
                    // From here on the exit code is the result, unless reading the output below
                    // fails.
                    wsaRetCode = exitCode;
                }
                catch(Exception e)
                {
                    Logger.Instance.Error($"WSABridgeHelper Execute {operationCommand} Operation - Failed to cast {exitCode} to WSABridgeRetCode, Error:{e.Message}", true);
                }

                // Only logs success or failure; the return value is not changed here.
                if ((bIntialRetCode == true && wsaRetCode == 2) || (bIntialRetCode == false && wsaRetCode == 2))
                {
                    Logger.Instance.Trace($"WSABridgeHelper ExecuteOperation " + operationCommand + " : Operation succedded.");
                }
                else
                {
                    Logger.Instance.Error($"WSABridgeHelper ExecuteOperation {operationCommand} : Operation failed, Error:{wsaRetCode}", false);
                }

                try
                {
                    // Reset so a failed read leaves an empty dictionary rather than the one
                    // written to the file before the run.
                    dic = new Dictionary<string, string>();
                    string resultJson = File.ReadAllText(outputPath);

                    Logger.Instance.Trace($"WSABridgeHelper Execute {operationCommand} Operation - wsaRetCode:{wsaRetCode}, returned output json:{resultJson}");

                    // Parsed as Dictionary<string,string>. A null or empty result overrides the
                    // exit code with 3 below.
                    dic = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(resultJson, true, false);

                    if (dic != null && dic.Count > 0)
                    {
                        Logger.Instance.Trace($"WSABridgeHelper Execute " + operationCommand + " Operation - returned json as Dictionary:" + NewtonsoftHelper.SerializesObject(dic));
                    }
                    else
                    {
                        Logger.Instance.Error($"WSABridgeHelper Execute " + operationCommand + " Operation - Failed to DeserializeObject the dictionary", false);
                        wsaRetCode = 3;
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error($"WSABridgeHelper Execute {operationCommand} Operation - Failed to read and deserialize output file, Error:{e.Message}", false);
                    // Any read or parse error also forces 3, whatever the process returned.
                    wsaRetCode = 3;
                }
            }
            catch (Exception e)
            {
                // wsaRetCode keeps its last value here: 3 if the failure came before the exit code
                // was stored, otherwise the exit code.
                Logger.Instance.Error($"WSABridgeHelper Execute {operationCommand} Operation Error:{e.Message}", true);
            }

            // Runs after both try blocks whatever the outcome, so the exchange file is removed
            // after every run. Delete errors are ignored.
            if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
            {
                try
                {
                    File.Delete(outputPath);
                }
                catch { }
            }

            return wsaRetCode;
        }
        
        /// <summary>
        /// account for features which are now dynamically changeable where the entitlements are the same,
        /// but the features has changed (added or removed) for one or more products.
        /// From time to time CC may get a new entitlement data from the Ebox Connector. This new entitlement data may have changed
        /// "EntitledFeatures" for one or more products while keeping (PRODUCT_STATUS | CONFIGURABLE | COMPONENT...) same.
        /// The product's features are derived from the FeatureMap/EntitledFeatures but as this doesn't happen every time the client downloads a new entitlement,
        /// they must be enabled or disabled based on entitlement.EntitledFeatures.
        /// </summary>
        private bool _enableDisableFeatures()
        {
            // True when at least one feature in _featureDic moves between enabled and disabled
            // during this pass.
            bool stateChanged = false;
            try
            {
                // Union of the features that apply to each product the suite type owns. It may
                // hold the same object more than once, which does not affect the Contains test
                // below.
                var estimatedFeaturesListForEachProduct = new List<IBaseFeature>();
                //
                // create a list of features which should be disabled for ALL products per entitlement. (i.e Tuneup not entitled for Suite)
                //
                foreach (var prodType in FeaturesMgr.ProductsCollection)
                {
                    // Suite is kept when either a suite or an antivirus is owned. Each standalone
                    // product is kept only when that standalone product is owned.
                    if (prodType == ProductType.SuiteProduct && !SuiteTypeMgr.Instance.HasSuite && !SuiteTypeMgr.Instance.HasAntivirus)
                    {
                        continue;
                    }

                    if (prodType == ProductType.BackupStandAloneProduct && !SuiteTypeMgr.Instance.HasStandAloneBackup)
                    {
                        continue;
                    }

                    if (prodType == ProductType.TuneupStandAloneProduct && !SuiteTypeMgr.Instance.HasStandAloneTuneup)
                    {
                        continue;
                    }

                        // Called with keyFeaturesOnly false and activated filtering off, so
                        // non-key and product-level features also count as applicable.
                        estimatedFeaturesListForEachProduct.AddRange(_getApplicableBaseFeatures(prodType, false, false, true));
                }

                var disabledFeatures = new List<string>();

                // Any feature not in the union is disabled, and any feature in it is re-enabled,
                // by writing BaseFeature._disabled directly.
                foreach (var kvp in _featureDic)
                {
                    if (!estimatedFeaturesListForEachProduct.Contains(kvp.Value))
                    {
                        disabledFeatures.Add(kvp.Key.Name);
                        // Enabled before and now absent: IsDisabled() is false, so !false sets
                        // stateChanged. A feature that was already disabled adds nothing.
                        stateChanged |= !kvp.Value.IsDisabled();
                        ((Jalvivik.ObjectModule.Features.BaseFeature)kvp.Value)._disabled = true;
                    }
                    else
                    {
                        // Disabled before and now applicable: IsDisabled() is true, so
                        // stateChanged is set while the flag is cleared.
                        stateChanged |= kvp.Value.IsDisabled();
                        ((Jalvivik.ObjectModule.Features.BaseFeature)kvp.Value)._disabled = false;
                    }
                }

                if (disabledFeatures.Count > 0)
                {
                    Logger.Instance.Warn($"FeatureService _enableDisableFeatures - Folowing features were disabled:{string.Join(", ", disabledFeatures)}");
                }
                else
                {
                    Logger.Instance.Trace($"FeatureService _enableDisableFeatures - No features were disabled");
                }
            }
            catch
            {
            }
            // The empty catch means an exception partway through returns only the flips recorded
            // up to that point.
            return stateChanged;
        }

        /// <summary>
        /// returns products applicable base features.
        /// Basically the method returns features which are entitled and calculates some additional features like: FEATURE_TYPE_MANUAL_SCAN
        /// </summary>
        private List<IBaseFeature> _getApplicableBaseFeatures(ProductType productType, bool keyFeaturesOnly, bool filterActivatedFeaturesOnly = true, bool shouldSortFeatures = false, List<FeatureType> excludedFeatures = null)
        {
            // Builds the feature objects that apply to one product from its entitled feature
            // types, less excludedFeatures. keyFeaturesOnly drops the AVC feature, the extra
            // malware plugin entry and the product-level feature. The result can hold duplicates,
            // and it never holds nulls.
            var ret = new List<IBaseFeature>();
            try
            {
                // The two flags are passed through to the entitlement manager; entitlement sync
                // uses (false, true) and this method's defaults are (true, false).
                var product = Gateway.Entitlement.EntitlementMgr.GetProduct(productType, filterActivatedFeaturesOnly, shouldSortFeatures);
                // An empty list returns at once. If EntitledFeatures is null the comparison is
                // false, so execution goes on, the first Contains that is evaluated throws, and
                // the catch returns the empty list.
                if (product.EntitledFeatures?.Count == 0)
                    return ret;

                // With excludedFeatures null each flag is false, so nothing is excluded.
                var avExcluded = excludedFeatures?.Contains(FeatureType.AntiVirusFeature) ?? false;
                var mkExcluded = excludedFeatures?.Contains(FeatureType.myKidsFeature) ?? false;
                var bkpExcluded = excludedFeatures?.Contains(FeatureType.BackupFeature) ?? false;
                var tnExcluded = excludedFeatures?.Contains(FeatureType.TuneupFeature) ?? false;
                var vnExcluded = excludedFeatures?.Contains(FeatureType.VulnerabilityFeature) ?? false;
                var vpnExcluded = excludedFeatures?.Contains(FeatureType.VPNFeature) ?? false;
                var pwdManagerExcluded = excludedFeatures?.Contains(FeatureType.PasswordManagerFeature) ?? false;
                var idManagerExcluded = excludedFeatures?.Contains(FeatureType.IdentityManagerFeature) ?? false;

                // For a non-AM Suite with antivirus entitled, the malware plugin and the three
                // firewall profiles come first. For example, with keyFeaturesOnly false the order
                // is malware, private, public, domain, AV, AVC, malware again, and so on.
                if (productType == ProductType.SuiteProduct)
                {
                    if (!avExcluded &&
                        product.EntitledFeatures.Contains(FeatureType.AntiVirusFeature) &&
                        !FeaturesMgr.IsAMProduct(product))
                    {
                        ret.Add(_malwarePlgFeature);
                        ret.Add(_privateFireWall);
                        ret.Add(_publicFireWall);
                        ret.Add(_domainFireWall);
                    }
                }
                if (!avExcluded &&
                    product.EntitledFeatures.Contains(FeatureType.AntiVirusFeature))
                {
                    ret.Add(_avFeature);
                    if (!keyFeaturesOnly)
                    {
                        ret.Add(_avcFeature);
                        ret.Add(_malwarePlgFeature);
                    }
                }
                if (!mkExcluded &&
                    product.EntitledFeatures.Contains(FeatureType.myKidsFeature))
                {
                    ret.Add(_myKidsFeature);
                }
                // Backup and restore objects are chosen by product: the Suite gets the suite
                // objects and the backup standalone product gets the standalone objects. Any other
                // product gets neither, even when entitled.
                if (!bkpExcluded && product.EntitledFeatures.Contains(FeatureType.BackupFeature))
                {
                    if (productType == ProductType.SuiteProduct)
                    {
                        ret.Add(_backupFeature);
                        ret.Add(_restoreFeature);
                    }
                    else if (productType == ProductType.BackupStandAloneProduct)
                    {
                        ret.Add(_backupSAFeature);
                        ret.Add(_restoreSAFeature);
                    }
                }
                if (!tnExcluded && product.EntitledFeatures.Contains(FeatureType.TuneupFeature))
                {
                    if (productType == ProductType.SuiteProduct)
                    {
                        ret.Add(_tuneupFeature);
                    }
                    else if (productType == ProductType.TuneupStandAloneProduct)
                    {
                        ret.Add(_tuneupSAFeature);
                    }
                }
                // The standalone vulnerability object belongs to the Tuneup standalone product,
                // not to a separate one.
                if (!vnExcluded && product.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature))
                {
                    if (productType == ProductType.SuiteProduct)
                    {
                        ret.Add(_vulnerabilityFeature);
                    }
                    else if (productType == ProductType.TuneupStandAloneProduct)
                    {
                        ret.Add(_vulnerabilitySAFeature);
                    }
                }
                // VPN, password manager and identity manager are added only for the Suite, and
                // only when SuiteTypeMgr reports that feature as present.
                if (!vpnExcluded && product.EntitledFeatures.Contains(FeatureType.VPNFeature))
                {
                    //
                    // VPN not a stand alone product for now.
                    // VPN is hidden for "Backup", "Antivirus" and "Tuneup" (DEHEALER-96 / BIGFIX-47124 / BIGFIX-142253)
                    //
                    if (productType == ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasVPNFeature)
                    {
                        ret.Add(_vpnFeature);
                    }
                }
                if (!pwdManagerExcluded && product.EntitledFeatures.Contains(FeatureType.PasswordManagerFeature))
                {
                    if (productType == ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasPasswordManagerFeature)
                    {
                        ret.Add(_passwordManagerFeature);
                    }
                }
                if (!idManagerExcluded && product.EntitledFeatures.Contains(FeatureType.IdentityManagerFeature))
                {
                    if (productType == ProductType.SuiteProduct && SuiteTypeMgr.Instance.HasIdentityManagerFeature)
                    {
                        ret.Add(_identityManagerFeature);
                    }
                }

                // The product-level feature is appended last, and only when non-key features are
                // wanted.
                if (!keyFeaturesOnly)
                {
                    if (productType == ProductType.SuiteProduct)
                    {
                        ret.Add(_productSuiteFeature);
                    }
                    else if (productType == ProductType.BackupStandAloneProduct)
                    {
                        ret.Add(_productBackupSAFeature);
                    }
                    else if (productType == ProductType.TuneupStandAloneProduct)
                    {
                        ret.Add(_productTuneupSAFeature);
                    }
                }

            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error($"_getApplicableBaseFeatures Error - {e.Message}", true);
            }

            //corner case scenario, null object already exists in ret list
            try
            {
                // Drops entries for feature objects that were never created. This runs even after
                // an exception, so a partly built list is cleaned too.
                ret.RemoveAll(new Predicate<IBaseFeature>(x => x == null)); //just to be safe remove any null elements
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// True as soon as the malware plugin or the MyKids feature reports both protection status
        /// and secured protection status On. Otherwise false, including when neither exists or a
        /// call throws.
        /// </summary>
        private bool _isSSLScanningGloballyOn()
        {
            List<IBaseFeature> featureList = new List<IBaseFeature>();
            try
            {
                if (_malwarePlgFeature != null)
                {
                    featureList.Add(_malwarePlgFeature);
                }

                if (_myKidsFeature != null)
                {
                    featureList.Add(_myKidsFeature);
                }

                foreach (var feature in featureList)
                {
                    if (feature.GetProtectionStatus() == Protection.On &&
                        feature.GetSecuredProtectionStatus() == Protection.On)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error($"_IsSSLScanningGloballyOn Error - {e.Message}");
            }
            finally
            {
                // The finally block also runs on the early return true, so the temporary list is
                // always cleared.
                featureList?.Clear();
            }

            return false;
        }

        /// <summary>
        /// Logs the new status and then hands a copy of secureArgs to a thread-pool worker that
        /// raises _onSecureStatusChangeEvent. The caller returns at once and its secureArgs is
        /// never cleared. A null sender or null secureArgs does nothing.
        /// </summary>
        public void Feature__onSecureStatusChange(object sender, FeatureStatus secureArgs)
        {
            try
            {
                if (sender != null && secureArgs != null)
                {
                    if (secureArgs.RemediationList != null)
                    {
                        if (!secureArgs.IsSecured)
                        {
                            // Lists each remediation as key:value joined by commas, e.g.
                            // "A:1,B:2".
                            Logger.Instance.Warn($"Feature '{sender}' changed status to 'not_secured', reason : '{string.Join(",", secureArgs.RemediationList.Select(kv => kv.Key.ToString() + ":" + kv.Value))}'");
                        }
                        else
                        {
                            Logger.Instance.Trace($"Feature '{sender}' changed status to 'Secured')");
                        }
                    }
                    else
                    {
                        Logger.Instance.Trace($"Feature {sender} reports that secure status has changed.");
                    }

                    if (_onSecureStatusChangeEvent != null)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(state =>
                        {
                            try
                            {
                                // The state object is the copy made with new
                                // FeatureStatus(secureArgs), so each event gets its own instance.
                                var fs = state as FeatureStatus;
                                _onSecureStatusChangeEvent(sender, fs);

                                // Cleared only after every handler has returned, and only on the
                                // thread-pool copy.
                                fs.Clear();
                            }
                            catch (Exception e)
                            {
                                Jalvivik.Common.Logger.Instance.Error($"Feature__onSecureStatusChange Error - {e.Message}");
                            }
                        }, new FeatureStatus(secureArgs));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"FeatureService.Feature__onSecureStatusChange Error - {e.Message}", true);
            }
        }

        /// <summary>
        /// When a requested message whose content contains "olbupsell" (in any case) completes, the
        /// suite backup feature and the standalone backup feature each get OnSettingsChange, if
        /// owned; both can fire for one message.
        /// </summary>
        private void MessagesMgr__onMessagesComplete(object sender, Jalvivik.ObjectModule.Messages.InProductMessage message)
        {
            try
            {
                if (message.RequetedMessage && message.Content.ToLower().Contains("olbupsell"))
                {
                    if (SuiteTypeMgr.Instance.HasSuiteBackupFeature)
                    {
                        // GetFeature can return null, which the ?. call tolerates.
                        var feature = GetFeature(FeatureToType(FeatureType.BackupFeature));
                        feature?.OnSettingsChange();
                    }

                    if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                    {
                        var feature = GetFeature(FeatureToType(FeatureType.BackupSAFeature));
                        feature?.OnSettingsChange();
                    }
                }
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error($"MessagesMgr__onMessagesComplete Error - {e.Message}", false);
            }
        }

        /// <summary>
        /// BIGFIX-81160: 
        /// 1. At the start CC installed and ebox connector was not reachable.CC created entitlement of 26\27 products with only minimal\OEM (schedulers, auth apps, FR,...diagnostic).
        /// 2. Ebox connector was reachable after several min. CC downloaded entitlement data for 26\27 products of FULL license in the same key.
        /// 3. CC update all 26\27 features data: products\features is now FULL.
        /// 4. CC trying to downloads again and detects that media version,serial etc all the same (no need to update the entitlement)
        /// 5. CC decides to run again features update since some old entitlement was not updated..
        /// 6. 2nd time received the same data and CC missed that the 26\27 features\products need update...
        /// </summary>
        private void EntitlementMgr__onEntitlementSync(object sender, object data)
        {
            // All work runs on a thread-pool worker, so the entitlement manager's callback returns
            // before features are updated. The rest of the class must tolerate this running
            // alongside other calls.
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                var stateChanged = false;
                try
                {
                    // data must be an EntitlementSyncCallbackData. Any other type throws inside
                    // this log line, the outer catch logs it, and stateChanged stays false, so no
                    // event is raised.
                    Logger.Instance.Trace($"FeatureService.onEntitlementSync: sender:{sender}, data:{NewtonsoftHelper.SerializesObject((Jalvivik.ObjectModule.Entitlement.EntitlementSyncCallbackData)data)}");
                    //
                    // DYNAMIC-FEATURES
                    //
                    if (LocalConfig.Instance.DynamicFeatures)
                    {
                        //
                        // update feature mapping
                        //
                        try
                        {
                            // Only the synced product's count is compared, but
                            // _enableDisableFeatures afterwards re-evaluates every product.
                            var productToCheck = Gateway.Entitlement.EntitlementMgr.GetProduct(((Jalvivik.ObjectModule.Entitlement.EntitlementSyncCallbackData)data).ProductType, false, true);
                            lock (this)
                            {
                                try
                                {
                                    // The count dictionary is read and written under lock(this). A
                                    // product type missing from it throws KeyNotFoundException,
                                    // which is swallowed, so no count change is recorded. For
                                    // example, a stored 5 against a new 6 logs a warning, sets
                                    // stateChanged and stores 6.
                                    if (_dicFeaturesCount[productToCheck.ProductType] != productToCheck.EntitledFeatures.Count)
                                    {
                                        Logger.Instance.Warn($"FeatureService.onEntitlementSync: {productToCheck.ProductType} features count has changed from:{_dicFeaturesCount[productToCheck.ProductType]} to:{productToCheck.EntitledFeatures.Count}");
                                        stateChanged = true;

                                        _dicFeaturesCount[productToCheck.ProductType] = productToCheck.EntitledFeatures.Count;
                                    }
                                }
                                catch { }
                            }
                            // which features to enable/disable
                            stateChanged |= _enableDisableFeatures();
                        }
                        catch
                        {
                        }
                    }

                    //
                    // update the features as needed
                    //
                    foreach (var kvp in _featureDic)
                    {
                        // Disabled features skip the per-feature entitlement comparison. Each
                        // enabled feature is checked against its own entitlement component.
                        if (!kvp.Value.IsDisabled())
                        {
                            stateChanged |= ((Jalvivik.ObjectModule.Features.BaseFeature)kvp.Value)._isEntitlementStatusChanged(((Jalvivik.ObjectModule.Features.BaseFeature)kvp.Value)._entitlementComp);
                        }
                    }

                    if (stateChanged)
                    {
                        // When anything changed, every feature, disabled ones included, is told to
                        // re-read its entitlement before subscribers hear about it.
                        foreach (var kvp in _featureDic)
                        {
                            kvp.Value.OnEntitlementStatusChange();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error($"EntitlementMgr__onEntitlementSync Error - {e.Message}", true);
                }
                // Checked after the catch, so the event still fires when stateChanged was set
                // before a later exception. Subscribers get the original sender and data.
                if (stateChanged && _onEntitlementStatusChanged != null)
                {
                    Logger.Instance.Warn("EntitlementMgr__onEntitlementSync - Recognized that a certain feature's entitlement has changed, will refresh Tray/MC...");
                    _onEntitlementStatusChanged(sender, data);
                }
            });
        }

    }
}
