/*
 * Maintains an application allow/deny list through AppControlDAL and a registry-backed protection
 * switch, and serves both through the feature interface. Each change to the list ends by
 * signalling the named event Global\PROGRAM_ACCESS_ONCHNAGE_EVENT, mostly via OnSettingsChange, so
 * that a listener reloads; ExcludeFromScan also waits up to ten seconds on a response event.
 * Policies go in and out as GenericPacket JSON strings told apart by AVScanner subtypes. The
 * protection status is a DWORD under AntiVirusAVCRootKey that GetProtectionStatus,
 * SetProtectionStatus and Snooze share. OnStart sets the product, entitlement and feature
 * identity, and OnStop sets _stopped, which cuts UpdateVIPApps short; many other overrides only
 * return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.DAL;
using Jalvivik.Gateway;
using Jalvivik.Gateway.Events2;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.ApplicationControl;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets;
using Jalvivik.ObjectModule.Packets.AVPackets;
using static Jalvivik.ObjectModule.Protocol;
using ProductType = Jalvivik.ObjectModule.Net.ProductType;
using Jalvivik.ObjectModule.SMB.Policies;
using Task = System.Threading.Tasks.Task;

namespace Jalvivik.Features
{
    /// <summary>
    /// Exposes the ATC engine capabilities to the Features Layer
    /// Note that some calls are synchronious and some aren't
    /// </summary>
    public class AntiVirusAVCFeature : BaseFeature
    {
        string _atcEnabledBefore;

        /// <summary>
        /// Keeps the packets whose ItemPath passes IsATCSupportedExtensions, hands them back
        /// through supportedPackets, and returns ExcludeFromScan's result for their paths, where
        /// each path is checked again by its extension.
        /// </summary>
        private bool _excludeFromScan(List<AVMalwareDetectPacket> Items, AVExcludeMask mask, out List<AVMalwareDetectPacket> supportedPackets)
        {
            supportedPackets = Items.Where(x => CommonHelper.IsATCSupportedExtensions(x.ItemPath)).ToList();
            return ExcludeFromScan(supportedPackets.Select(x => x.ItemPath).ToList(), mask);
        }

        /// <summary>
        /// Adds each path with a supported extension as a visible allow-list row with its MD5,
        /// replacing any earlier row for that path, then signals the change and waits for the
        /// listener's answer. The result is false when no path qualifies, when the update fails or
        /// on any exception; a wait that times out is only logged and leaves the result unchanged.
        /// </summary>
        public bool ExcludeFromScan(List<String> Items, AVExcludeMask mask)
        {
            bool ret = true;
            EventWaitHandle Event = null;

            try
            {

                // The response event is opened before the change is signalled, so the handle
                // already exists when the listener answers; if it comes back null the update still
                // runs but there is no wait.
                Event = Events.CreateNamedEvent("Global\\PROGRAM_ACCESS_ONCHNAGE_EVENT_RESPONSE");

                List<ApplicationItem> Apps = new List<ApplicationItem>();

                foreach (String Item in Items)
                {

                    // Path.GetExtension can throw on a malformed path; such an item is skipped
                    // instead of failing the whole batch.
                    try
                    {
                        if (!CommonHelper.IsATCSupportedExtensions(Path.GetExtension(Item)))
                            continue;
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // Visible rows use VisiableAddedItem; UpdateVIPApps stores its hidden rows
                    // with InVisiableAddedItem instead.
                    Apps.Add(new ApplicationItem(-1, Group.AllowList, Item, CommonHelper.CalculateMD5(Item),
                        AppControlDAL.VisiableAddedItem, AppControlDAL.SecurityCenterAddedItem));
                }

                if (Apps.Count > 0)
                {
                    // Delete existing instances
                    foreach (ApplicationItem app in Apps)
                    {
                        // Deleting by path first makes a repeated exclusion replace the row
                        // instead of adding a second one; the delete result does not affect ret,
                        // so a path with no earlier row is fine.
                        var FinalDelete = AppControlDAL.DeleteAppByPath(app.ApplicationPath);
                    }


                    // ret is still true here, so after this line it equals the update result.
                    ret &= AppControlDAL.UpdateApplicationsEx(Apps);

                    // Update succeeded?
                    if (ret && Event != null)
                    {
                        // Signals the listener, then waits on the response event alone: WaitAny
                        // returns 0 when it is set, or WaitHandle.WaitTimeout (258) after 10000
                        // ms; only the log level depends on which.
                        OnSettingsChange();

                        int index = WaitHandle.WaitAny(new WaitHandle[] { Event }, 10000);

                        Logger.Instance.Write(index == 0 ? LogTag.Trace : LogTag.Warning,
                            String.Format("AntiVirusAVCFeature ExcludeFromScan - WaitAny ret:{0}", index), false);
                    }
                    
                }
                else
                {
                    // Every item was filtered out, so nothing was stored and the call reports
                    // failure.
                    ret = false;
                }
                

            }
            catch (Exception ex)
            {
                // Any exception fails the exclusion.
                ret = false;
                Logger.Instance.Error("AntiVirusAVCFeature ExcludeFromScan - Error " + ex.Message, false);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result already in ret.
                try
                {
                    if (Event != null)
                        Event.Close();
                    Event?.Dispose();
                }
                catch (Exception)
                {
                }
            }

            return ret;

        }

        /// <summary>
        /// Replaces the whole hidden allow list with the given paths. Every path is hashed first;
        /// paths whose MD5 comes back empty are dropped. Only after that are the existing invisible
        /// rows deleted and the new ones inserted, so a stop or error during hashing leaves the
        /// stored list as it was. The sleeps pace the work: 100 hashed paths cost at least 100 ×
        /// (10 + 5) ms = 1.5 s of sleeping.
        /// </summary>
        public bool UpdateVIPApps(List<String> trustedApps)
        {

            try
            {
                var trustedAppsHashes = new Dictionary<string, string>();
                string md5string = String.Empty;

                foreach (string item in trustedApps)
                {
                    md5string = CommonHelper.CalculateMD5(item);
                    if (!String.IsNullOrEmpty(md5string))
                    {
                        // Dictionary.Add throws on a path given twice; the outer catch then
                        // returns false before the store is touched.
                        trustedAppsHashes.Add(item, md5string);

                        Thread.Sleep(10);
                    }

                    // Checked after each path so that OnStop can abort a long hashing run; the
                    // exception lands in the catch below and the method returns false.
                    if (_stopped)
                        throw new Exception("Stopped during md5 calculations.");
                }


                var vipApps = new List<ApplicationItem>();
                foreach (var item in trustedAppsHashes)
                {
                    vipApps.Add(new ApplicationItem(-1, Group.AllowList, item.Key, item.Value,
                        AppControlDAL.InVisiableAddedItem, AppControlDAL.SecurityCenterAddedItem));
                    Thread.Sleep(5);
                }

                // Visible rows are left alone; only the invisible allow-list rows are replaced.
                var VIPApps = AppControlDAL.GetInvisibleAppControlListEx(Group.AllowList);

                if (VIPApps != null && VIPApps.Count() > 0)
                    AppControlDAL.DeleteApplicationEx(VIPApps);

                // The return value is only the insert result; the delete above is not checked.
                var RetVal = AppControlDAL.UpdateApplicationsEx(vipApps);

                if (RetVal)
                {
                    Logger.Instance.Trace(String.Format("UpdateVIPApps - {0} VIP applications added to the ATC database.", vipApps.Count()));
                }

                // Signalled whatever RetVal is, since the delete has already changed the store.
                OnSettingsChange();

                VIPApps?.Clear();
                trustedAppsHashes?.Clear();
                vipApps?.Clear();

                return RetVal;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("UpdateVIPApps Error - " + ex.Message, false);
            }

            return false;
        }

        /// <summary>
        /// Scan and update cancellation and Configure have nothing to act on here and report
        /// success without doing anything.
        /// </summary>
        public override bool CancelScanNow(string channelid)
        {
            return true;
        }

        public override bool CancelUpdateNow(string channelid)
        {
            return true;
        }

        public override bool Configure(string data)
        {
            return true;
        }

        /// <summary>
        /// Returns one JSON string holding the allow list in the same packet shape GetPolicies
        /// builds for SubTypeAVCAllowList, or an empty list if reading or serializing throws.
        /// </summary>
        public override List<string> GetInSecuredItems(string data)
        {
            try
            {
                var items = AppControlDAL.GetAppControlListEx(Group.AllowList);

                GenericPacket gp = new GenericPacket();

                gp.Set(AVScanner.PGAType, AVScanner.SubTypeAVCAllowList, AVScanner.AVPoliciesChannelID);
                gp.Store(AVScanner.SubTypeAVCAllowList, NewtonsoftHelper.SerializesObject(items));


                return new List<string> { gp.ToJson() };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetInSecuredItems Error - " + ex.Message, false);
            }
            return new List<string>();
        }

        /// <summary>
        /// Each id is either "-1", which deletes all visible rows and pushes a security event, or a
        /// number deleted as a single row. An exception is only logged and ends the loop, so the
        /// result covers just the ids handled before it; for example, with ids "5", "x", "7", row 5
        /// is deleted, "x" fails Convert.ToInt32, 7 is never reached, and the result is whatever
        /// deleting 5 returned. The change is signalled in every case.
        /// </summary>
        public override bool DeleteInSecuredItems(List<string> ids, string data)
        {
            ApplicationItem Item = null;
            List<ApplicationItem> applicationItems = null;

            bool ret = true;

            try
            {
                foreach (var id in ids)
                {
                    // Remove Everything
                    if (id == "-1")
                    {
                        Logger.Instance.Warn("Request to DeleteInSecuredItems AVC items.", false);

                        ret &= AppControlDAL.DeleteAllVisibleApplication();

                        EventsMgr2.PushProductEvent(_productType, EventComponentID.MalwareScanner,
                            EventFeatureID.Security, SecurityEvent.ATCRemoveAllItemsFromSecurityCenter.ToString());

                        continue;
                    }

                    // A single ApplicationItem is built on the first numeric id and reused; only
                    // its ID changes between deletes, and a request made only of "-1" never builds
                    // one.
                    if (Item == null)
                    {
                        Item = new ApplicationItem(-1, Group.AllowList, "", "", AppControlDAL.VisiableAddedItem,
                            AppControlDAL.SecurityCenterAddedItem);
                        applicationItems = new List<ApplicationItem> { Item };
                    }

                    Item.ID = Convert.ToInt32(id);
                    ret &= AppControlDAL.DeleteApplicationEx(applicationItems);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("DeleteInSecuredItems Error - " + ex.Message, false);
            }
            finally
            {
                OnSettingsChange();
            }

            return ret;
        }

        /// <summary>
        /// Each string in ids is a JSON array of ApplicationItem. Items whose checksum already
        /// matches a stored application are skipped. ret is assigned, not combined, so it holds the
        /// result of the last batch that inserted anything: a failed first batch followed by a
        /// successful second one gives true.
        /// </summary>
        public override bool RestoreInSecuredItems(List<string> ids, string data)
        {

            bool ret = true;

            try
            {

                Logger.Instance.Trace("Request to restore AVC items.");

                foreach (var Json in ids)
                {
                    
                    var ApplicationItems = NewtonsoftHelper.DeserializeObject<List<ApplicationItem>>(Json);

                    var ItemsToAdd = ApplicationItems.Where(x => String.IsNullOrEmpty(AppControlDAL.FindApplicationByChecksum(x.ApplicationCheckSum))).ToList();

                    if (ItemsToAdd != null && ItemsToAdd.Count() > 0)
                        ret = AppControlDAL.UpdateApplicationsEx(ItemsToAdd);

                    ApplicationItems?.Clear();
                    ItemsToAdd?.Clear();
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RestoreInSecuredItems Error - " + ex.Message, false);
            }
            finally
            {
                // Signals the same named event as OnSettingsChange, even after an error.
                Events.SignalNamedEvent("Global\\PROGRAM_ACCESS_ONCHNAGE_EVENT");
            }

            return ret;

        }

        public override bool ExecuteRemediationCommand(string channelid, RemediationCommand command)
        {
            return true;
        }

        public override string GetDescription()
        {
            return GlobalVar.BRAND_NAME_NO_SPACES + "-AntiVirusAVCFeature";
        }

        public override List<string> GetFullReport(string data)
        {
            return new List<string>();
        }

        public override List<string> GetHistoryRecords(string data)
        {
            return new List<string>();
        }

        public override DateTime GetLastSecureTime()
        {
            return DateTime.MinValue;
        }

        public override DateTime GetLastUpdateTime()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// A null request returns all three entries in this order: AVC policy, allow list, deny
        /// list; otherwise only the listed subtypes are included, so asking for SubTypeAVCDenyList
        /// alone gives a one-element list. There is no catch here, so a store error reaches the
        /// caller.
        /// </summary>
        public override List<string> GetPolicies(List<string> requestedPolicies)
        {
            List<string> policies = new List<string>();

            // AntiVirus
            if (requestedPolicies == null || requestedPolicies.Contains(AVScanner.SubTypeAVCPolicy))
                policies.Add(AntiVirusFeature.ReadAVSettings(GlobalVar.AntiVirusAVCRootKey, AVScanner.PGAType, AVScanner.SubTypeAVCPolicy, AVScanner.AVPoliciesChannelID, false));

            if (requestedPolicies == null || requestedPolicies.Contains(AVScanner.SubTypeAVCAllowList))
            {
                var items = AppControlDAL.GetAppControlListEx(Group.AllowList);

                GenericPacket gp = new GenericPacket();

                gp.Set(AVScanner.PGAType, AVScanner.SubTypeAVCAllowList, AVScanner.AVPoliciesChannelID);
                gp.Store(AVScanner.SubTypeAVCAllowList, NewtonsoftHelper.SerializesObject(items));

                policies.Add(gp.ToJson());
            }

            if (requestedPolicies == null || requestedPolicies.Contains(AVScanner.SubTypeAVCDenyList))
            {
                var items = AppControlDAL.GetAppControlListEx(Group.DenyList);

                GenericPacket gp = new GenericPacket();

                gp.Set(AVScanner.PGAType, AVScanner.SubTypeAVCDenyList, AVScanner.AVPoliciesChannelID);
                gp.Store(AVScanner.SubTypeAVCDenyList, NewtonsoftHelper.SerializesObject(items));

                policies.Add(gp.ToJson());
            }

            return policies;
        }

        public override string GetProperties(bool refresh)
        {
            return string.Empty;
        }

        public override string GetProtectionStatus()
        {
            // Protection values are numeric strings (SetProtectionStatus converts them with
            // Convert.ToUInt32), so the stored int is turned back into that string form; a missing
            // value reads as Protection.Off.
            return RegHelper.GetIntValue(GlobalVar.AntiVirusAVCRootKey, GlobalVar.AVCEnableRegVal, Convert.ToInt32(Protection.Off)).ToString();
        }

        public override string GetSecuredProtectionStatus()
        {
            // Fixed at Off, whatever is stored in the registry.
            return Protection.Off;
        }

        public override List<string> GetQuickReport(string data)
        {
            return new List<string>();
        }

        public override List<string> GetScanReport(string channelid)
        {
            return new List<string>();
        }

        public override FeatureStatistics GetStatistics(string type, string data)
        {
            return null;
        }

        public override object GetTelemetryStatistics(string type, string data)
        {
            return null;
        }

        public override bool IsEntitled(string data, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public override bool IsInstalled()
        {
            return true;
        }

        /// <summary>
        /// Always a fresh FeatureStatus for this feature's type.
        /// </summary>
        public override FeatureStatus IsSecured()
        {
            return new FeatureStatus(_featureType);
        }

        public override bool IsUpToDate()
        {
            return true;
        }

        public override bool OnEntitlementStatusChange()
        {
            return true;
        }

        /// <summary>
        /// Only signals the listener, without waiting for an answer, and always returns true;
        /// SetProtectionStatus passes this result on as its own.
        /// </summary>
        public override bool OnSettingsChange()
        {
            Events.SignalNamedEvent("Global\\PROGRAM_ACCESS_ONCHNAGE_EVENT");
            return true;
        }

        public override bool OnEarlyResume()
        {
            return true;
        }

        public override bool OnResume()
        {

            return true;
        }

        public override void OnSchedulerNotify(RunTaskArgs args)
        {

        }
            
        /// <summary>
        /// These fields must be set before the other members use them: DeleteInSecuredItems pushes
        /// its event with _productType and IsSecured reports _featureType.
        /// </summary>
        public override bool OnStart(object privateData = null)
        {
            _productType = ProductType.SuiteProduct;
            _entitlementComp = EntitlementComp.AM;
            _featureType = FeatureType.AVCFeature;
            
            return true;
        }

        /// <summary>
        /// _stopped is set first so a running UpdateVIPApps stops at its next check; the snooze
        /// thread is added to threads so the caller can wait for it to end.
        /// </summary>
        public override bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            _stopped = true;

            StopSnooze(5);

            threads.Add(_snoozeThread);
            

            return true;
        }

        public override bool OnSuspend()
        {
            return true;
        }

        public override bool ResumeScanNow(string channelid)
        {
            return true;
        }

        public override bool ScanNow(string channelid, string data)
        {
            return true;
        }

        public override bool SecureNow()
        {
            return true;
        }

        /// <summary>
        /// Handles each packet by subtype and ignores any other subtype. Results are combined with
        /// &amp;=, so one failure gives false while later packets still run; an exception skips the
        /// remaining packets and gives false. The change is signalled at the end in all cases, in
        /// addition to the signal SetProtectionStatus sends for an AVCEnable value.
        /// </summary>
        public override bool SetPolicies(List<string> policies)
        {

            var retVal = true;

            try
            {
                foreach (var policy in policies)
                {
                    var packet = new GenericPacket(policy);

                    if (packet.subtype == AVScanner.SubTypeAVCPolicy)
                    {
                        // AVCEnable is the protection status; the other settings are kept as DWORDs
                        // under the same key, where GetPolicies reads them.
                        foreach (var value in packet.GetAllValues())
                        {
                            if (value.Key == GlobalVar.AVCEnableRegVal)
                                retVal &= SetProtectionStatus(value.Value);
                            else
                                retVal &= RegHelper.SetDwordValue(GlobalVar.AntiVirusAVCRootKey, value.Key, bool.TryParse(value.Value, out bool flag) ? Convert.ToInt32(flag) : (object)value.Value);
                        }
                    }
                    else if (packet.subtype == AVScanner.SubTypeAVCUpdatedItems)
                    {
                        // As ExcludeFromScan: an application's earlier row goes before it is stored again.
                        var apps = NewtonsoftHelper.DeserializeObject<List<ApplicationItem>>(packet.GetStored(packet.subtype), true, false) ?? new List<ApplicationItem>();
                        foreach (ApplicationItem app in apps)
                        {
                            // Rows sent without a checksum get the MD5 of their path before they
                            // are stored.
                            if (string.IsNullOrEmpty(app.ApplicationCheckSum))
                                app.ApplicationCheckSum = CommonHelper.CalculateMD5(app.ApplicationPath);
                            AppControlDAL.DeleteAppByPath(app.ApplicationPath);
                        }

                        retVal &= AppControlDAL.UpdateApplicationsEx(apps);
                    }
                    else if (packet.subtype == AVScanner.SubTypeAVCDeletedItems)
                    {
                        // Deleted rows are passed to DeleteApplicationEx exactly as received, with
                        // no checksum or path handling.
                        var apps = NewtonsoftHelper.DeserializeObject<List<ApplicationItem>>(packet.GetStored(packet.subtype), true, false) ?? new List<ApplicationItem>();
                        retVal &= AppControlDAL.DeleteApplicationEx(apps);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetPolicies Error - " + ex.Message, false);
                retVal = false;
            }
            finally
            {
                OnSettingsChange();
            }

            return retVal;
        }

        /// <summary>
        /// Accepts only Protection.On, Off or Snooze and writes it as a DWORD to AVCEnableRegVal.
        /// Turning protection off also stops any snooze; after that the status-change callback runs
        /// and the listener is signalled. The result is false for an empty or unknown status, a
        /// failed registry write or an exception.
        /// </summary>
        public override bool SetProtectionStatus(string status)
        {
            try
            {

                if (string.IsNullOrEmpty(status))
                {
                    Logger.Instance.Error("IsNullOrEmpty status.", false);
                    return false;
                }


                if (status != Protection.On && status != Protection.Off && status != Protection.Snooze)
                {
                    Logger.Instance.Error("Invalid status : " + status, false);
                    return false;
                }

                // The check above means status is one of the three Protection strings, which this
                // conversion treats as numbers.
                uint dw = Convert.ToUInt32(status);

                if (RegHelper.SetDwordValue(GlobalVar.AntiVirusAVCRootKey, GlobalVar.AVCEnableRegVal, dw))
                {

                    if (status == Protection.Off)
                    {
                        StopSnooze(5);
                    }

                    _onSecureStatusChange(ToString(), false, false, false);

                    return OnSettingsChange();

                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message, false);
            }


            return false;
        }

        /// <summary>
        /// Uses the stored status, not the in-memory state, so a snooze is refused only when the
        /// registry says Off; a status of On or Snooze lets StartSnooze run with the given timeout.
        /// </summary>
        public override bool Snooze(int millsecondsTimeout)
        {
            try
            {

                if (GetProtectionStatus() == Protection.Off)
                {
                    Logger.Instance.Warn("AntiVirusAVC Feature - Will not snooze since protection is OFF.", false);
                    return false;
                }

                return StartSnooze(millsecondsTimeout);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - ", ex);
            }

            return false;

        }

        public override bool SuspendScanNow(string channelid)
        {
            return true;
        }

        /// <summary>
        /// Uninstall is not done here and always reports failure.
        /// </summary>
        public override bool UnInstall()
        {
            return false;
        }

        public override bool UpdateNow(string channelid, bool manualUpdate)
        {
            return true;
        }

        /// <summary>
        /// These three return null rather than an empty list, so callers must check for null.
        /// </summary>
        public override List<string> IsAlerted()
        {
            return null;
        }
        public override List<ReportLineNotificationCenter> GetWarnings()
        {
            return null;
        }

        public override List<ReportLineNotificationCenter> GetTips()
        {
            return null;
        }

        /// <summary>
        /// The ATC engine comes with the antivirus engine: it has no install, synchronous scan or
        /// detection report of its own; as for ScanNow, scan actions are accepted and do nothing.
        /// </summary>
        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = string.Empty;
            throw new NotSupportedException();
        }

        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            throw new NotSupportedException();
        }

        public override bool SetScanActions(string channelid, string data)
        {
            return true;
        }

        public override List<string> GetScanDetectionReport(string detectionID, string caller)
        {
            return new List<string>();
        }

        /// <summary>
        /// Session changes do not affect this feature.
        /// </summary>
        public override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }
    }
}
