/*
 * Routes each packet taken off the queue to the data-access layer by its type and subtype.
 * Database operation requests and "reported" notifications update existing records. Scan, updater,
 * tuneup, backup/restore, VPN and scam results are stored as new rows in the database file for
 * their product area. Malware detections may also push cloud events, and for SMB products may
 * raise an SMB malware event on a background task. A conclude-scan packet from the command scanner
 * also gets a text report written to the output file it names. Whatever branch runs, including a
 * failing one, the finally block hands a clone of the packet to `_onDatabaseStore` subscribers on
 * the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System.IO;
using Jalvivik.Gateway.Events2;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

using System.Management;
using Jalvivik.DAL;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.Packets.AVPackets.Reports;
using System.ServiceModel;
using Jalvivik.ControlCenter.Net;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.Gateway.Events;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.ObjectModule.Packets;
using System.Runtime.Serialization.Json;

namespace Jalvivik.ControlCenterSrv
{
    /// <summary>
    /// Its entry points are the two `onNewQueueObject` overrides; only the `GenericPacket` overload
    /// does any work.
    /// </summary>
    public class DatabaseQueue : QueueBase
    {
        #region Events
        public delegate void onDatabaseStore(object sender, GenericPacket packet);
        /// <summary>
        /// Raised after every packet, on a thread-pool thread, with the sender string
        /// "DatabaseQueue.onNewQueueObject" and a clone of the packet. Because the clone is taken
        /// after processing, a tuneup packet arrives with its rewritten subtype and channelid.
        /// </summary>
        public event onDatabaseStore _onDatabaseStore;
        #endregion

        public override void onNewQueueObject(GenericPacket packet)
        {
            try
            {
                Logger.Instance.Trace("Database Queue - new data : " + packet.subtype);

                // Database-type packets carry operation requests whose arguments are JSON strings
                // under `Protocol.Database` keys. Unlike the two notification branches below, this
                // branch does not return, so the packet still goes through the storage checks that
                // follow.
                if (packet.IsTypeOf(Protocol.Database.Type))
                {
                    Logger.Instance.Trace("Database Queue - Operation request recieved:" + packet.subtype);
                    if (packet.IsSubTypeOf(Protocol.Database.SubTypeUpdateDetectionPacket))
                    {
                        // The detection travels as a JSON string. It is parsed for its IDs and
                        // scan mode, and also passed unchanged to the DAL as the stored payload.
                        string avPacket = packet.GetValue(Protocol.Database.DetectionPacketKey, "");
                        AVMalwareDetectPacket detectPacket = AVMalwareDetectPacket.GetPacketEx(avPacket);
                        // Plugin-scan detections live in the separate malware plugin database; an
                        // empty path selects the default antivirus database. The user-action flag
                        // picks UserAppliedActions or ScannerAppliedActions.
                        AntiVirusDAL.UpdatePacket(detectPacket.ScanID, detectPacket.DetectionID, detectPacket.QuarantineID, avPacket, detectPacket.ScanMode == AVUtils.ScanMode.scanModeURLScan ? CommonDAL.MalwarePluginDataBaseFilePath : "", packet.GetBooleanValue(Protocol.Database.UserAppliedActionKey, false) ? DBAttribute.UserAppliedActions : DBAttribute.ScannerAppliedActions, detectPacket.ScanMode);
                    }
                    else if (packet.IsSubTypeOf(Protocol.Database.SubTypeUpdatePacketsWithUserAction))
                    {
                        string detectionIDsStr = packet.GetValue(Protocol.Database.DetectionIDsKey, "");
                        List<string> detectionIDs = NewtonsoftHelper.DeserializeObject<List<string>>(detectionIDsStr);
                        string ahiStr = packet.GetValue(Protocol.Database.ActionHistoryItemKey, "");
                        var actionHistoryItem = NewtonsoftHelper.DeserializeObject<ActionHistoryItem>(ahiStr);
                        // Stays null unless `QuarantinedKey` is present, so a packet without the
                        // key passes null rather than false to the DAL.
                        bool? quarantined = null;

                        if (packet.Exists(Protocol.Database.QuarantinedKey))
                        {
                            quarantined = packet.GetBooleanValue(Protocol.Database.QuarantinedKey, false);
                        }

                        AntiVirusDAL.UpdatePacketsWithUserAction(detectionIDs, actionHistoryItem, quarantined);
                    }
                    else if (packet.IsSubTypeOf(Protocol.Database.SubTypeUpdatePacketsWithScannerAction))
                    {
                        // Same parsing as the user-action branch, but no quarantine argument is
                        // passed.
                        string detectionIDsStr = packet.GetValue(Protocol.Database.DetectionIDsKey, "");
                        List<string> detectionIDs = NewtonsoftHelper.DeserializeObject<List<string>>(detectionIDsStr);
                        string ahiStr = packet.GetValue(Protocol.Database.ActionHistoryItemKey, "");
                        var actionHistoryItem = NewtonsoftHelper.DeserializeObject<ActionHistoryItem>(ahiStr);

                        AntiVirusDAL.UpdatePacketsWithScannerAction(detectionIDs, actionHistoryItem);
                    }
                    else if(packet.IsSubTypeOf(Protocol.Database.SubTypeSupressRebootRequired))
                    {
                        AntiVirusDAL.SupressRebootRequired();
                    }
                }
                else if (packet.IsSubTypeOf(Protocol.GenericNotification.MalwareDetectIDReported))
                {
                     // The detection ID is read from a key with the same name as the subtype.
                     string detectionID = packet.GetValue(Protocol.GenericNotification.MalwareDetectIDReported, "");
                    // URL-scan detections are flagged in the malware plugin database; any other
                    // scan mode passes null as the database path.
                    if (packet.GetIntValue("ScanMode", 0) == (int)AVUtils.ScanMode.scanModeURLScan)
                        AntiVirusDAL.UpdateAttributeValue(detectionID.ToString(), DBAttribute.MalwareReported, CommonDAL.MalwarePluginDataBaseFilePath);
                    else
                        AntiVirusDAL.UpdateAttributeValue(detectionID.ToString(), DBAttribute.MalwareReported, null);
                    return;

                }
                else if (packet.IsSubTypeOf(Protocol.GenericNotification.SubTypewebFltEventsReported))
                {
                    // Event IDs arrive as a JSON list of strings. The web filter records are
                    // marked with the same `MalwareReported` attribute that is used for malware
                    // detections.
                    string eventIDsStr = packet.GetValue(Protocol.GenericNotification.WebFltEventIDsReported, "");
                    List<string> eventIDs = NewtonsoftHelper.DeserializeObject<List<string>>(eventIDsStr);
                    if (MyKidsDAL.UpdateAttributeValue(eventIDs, (int)DBAttribute.MalwareReported, null))
                    {
                        Logger.Instance.Trace(string.Format("DatabaseQueue - {0} EventIDsReported records updated.", eventIDs.Count));
                    }
                    // Both notification branches return early, so these packets skip the storage
                    // chain; the finally block still raises `_onDatabaseStore`.
                    return;
                }

                // Storage chain: the first matching branch stores the packet. A packet that
                // matches none is not stored, though subscribers are still notified from finally.
                if (packet.IsSubTypeOf(Protocol.AVScanner.SubTypeConcludeScanPacket))
                {
                    // The packet is stored first; the report code then queries `AntiVirusDAL`
                    // using this same packet's channelid.
                    AntiVirusDAL.StorePacket(packet);
                    if(packet.GetBooleanValue(Protocol.CommandScanner.IsCommandScanner, false))
                    {
                        generateCommandScannerReport(packet);
                    }
                }
                else if (packet.IsEventOf(Protocol.NetFilter.MalPlgType, Protocol.NetFilter.SubTypeMalwareDetectPacket) ||
                    packet.IsSubTypeOf(Protocol.AVScanner.SubTypeMalwareDetectPacket) )
                {
                    // Malware-plugin detections go to the separate plugin database and may raise a
                    // hidden-file or hidden-process cloud event. If both flags are set, only the
                    // hidden-file event is pushed.
                    if (packet.IsEventOf(Protocol.NetFilter.MalPlgType, Protocol.NetFilter.SubTypeMalwareDetectPacket))
                    {
                        AntiVirusDAL.StorePacket(packet, CommonDAL.MalwarePluginDataBaseFilePath);

                        //send cloud events:
                        if(packet.GetBooleanValue("HiddenFile", false))
                        {
                            EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.HiddenFileMalware.ToString());
                        }
                        else if (packet.GetBooleanValue("HiddenProcess", false))
                        {
                            EventsMgr2.PushProductEvent(ProductType.SuiteProduct, EventComponentID.MalwareScanner, EventFeatureID.Security, SecurityEvent.HiddenProcessMalware.ToString());
                        }
                    }
                    else
                    {
                        AntiVirusDAL.StorePacket(packet);
                    }

                    // Only SMB builds forward detections, and only when the policy's
                    // `onMalwareDetect` is set and the AM entitlement has not expired.
                    if(LocalConfig.Instance.IsSMBProduct(ProductType.SuiteProduct))
                    {
                        bool enabled, postObjectData, onMalwareDetect, onMalwareRemoved;
                        EventsMgr.GetPolicyProperties(out enabled, out postObjectData, out onMalwareDetect, out onMalwareRemoved, ProductType.SuiteProduct);
                        if(onMalwareDetect && !EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM))
                        {
                            // The task gets its own clone of the packet. It is started and not
                            // awaited, so an exception inside `OnMalwareDetect` is not caught by
                            // this method's catch.
                            GenericPacket packetClone = (GenericPacket)packet.Clone();
                            System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(() => 
                            {
                                EventsMgr.OnMalwareDetect(new ObjectModule.SMBEvents.MalwareDetect(packetClone));
                            });

                            task.Start();
                        }
                    }
                }
                else if (packet.IsSubTypeOf(Protocol.Updater.SubTypeAVSigUpdate) ||
                    packet.IsSubTypeOf(Protocol.Updater.SubTypeATCSigUpdate) ||
                    packet.IsSubTypeOf(Protocol.Updater.SubTypeProductUpdate))
                {
                    // Updater packets are stored only when `Protocol.Val` is true or missing,
                    // since it defaults to true.
                    if(packet.GetBooleanValue(Protocol.Val, true))
                        ProductDAL.StorePacket(packet, CommonDAL.ProductDataBaseFilePath);
                }
                else if (packet.IsEventOf(Protocol.Tuneup.Type,
                    Protocol.Tuneup.SubTypeScannerResponse))
                {
                    // The packet is re-parsed into a typed tuneup response to read
                    // `VulnerabilityScan` and `ScanMode`.
                    var tuneupEvent = new TuneupScanResponsePacket();
                    tuneupEvent.GetPacket(packet.ToJson());
                    if(tuneupEvent.VulnerabilityScan)
                    {
                        if (tuneupEvent.ScanMode == ObjectModule.Tuneup.TuneupScanMode.Clean)
                            packet.subtype = Protocol.Tuneup.subTypeVulnerabilityClean;
                        else
                            packet.subtype = Protocol.Tuneup.subTypeVulnerabilityScan;
                    }
                    else
                    {
                        // Non-vulnerability scans use the enum member name of the `ScanMode`
                        // integer as the subtype. An integer with no matching member becomes its
                        // number as text.
                        packet.subtype = ((ObjectModule.Tuneup.TuneupScanMode)packet.GetIntValue("ScanMode", 0)).ToString();
                    }

                    // Subtype and channelid are overwritten before storing, so tuneup rows are
                    // keyed by scan mode and `ScanID`.
                    packet.channelid = packet.GetValue("ScanID", "");
                    ProductDAL.StorePacket(packet, CommonDAL.TuneupDataBaseFilePath);
                }
                else if (packet.IsEventOf(Protocol.Backup.Type,
                    Protocol.Backup.SubTypeBackupResponse))
                {
                    // Backup and restore responses share one database file.
                    ProductDAL.StorePacket(packet, CommonDAL.BackupDataBaseFilePath);
                }
                else if (packet.IsEventOf(Protocol.Restore.Type,
                    Protocol.Restore.SubTypeRestoreResponse))
                {
                    ProductDAL.StorePacket(packet, CommonDAL.BackupDataBaseFilePath);
                }
                else if (packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeDetectionEvent) ||
                    packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeDetectionIgnoredTrustedNetwork) ||
                    packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeDetectionIgnoredLocationServicesRequired) ||
                    packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeVPNConnectedFromIPM) ||
                    packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeDetectionIgnoredVPNAlreadyConnected) ||
                    packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeVPNAddedToTrustedFromIPM) ||
                    packet.IsEventOf(Protocol.VPN.Type, Protocol.VPN.SubTypeRemovedFromTrustedNetworks))
                {
                    ProductDAL.StorePacket(packet, CommonDAL.VPNDataBaseFilePath);
                }
                else if (packet.IsSubTypesOf(new List<string>() { Protocol.Scam.SubTypeSafeScanResponse, Protocol.Scam.SubTypePotentialScamScanResponse, Protocol.Scam.SubTypeScamScanResponse, Protocol.Scam.SubTypeUnknownScanResponse }))
                {
                    // Scam check results that ScamConsumer pushes here go to the scam database
                    // that ScamDAL reports from.
                    ProductDAL.StorePacket(packet, CommonDAL.ScamDataBaseFilePath);
                }

                // This return still runs the finally block, so subscribers are notified for stored
                // packets as well.
                return;
            }
            catch (Exception e)
            {
                // The error is only logged; the rest of the branch is abandoned, but the finally
                // block still runs.
                Logger.Instance.Error("Error - " + e.Message);
            }
            finally
            {
                // The event is checked here and again with ?. inside the callback, because a
                // handler can unsubscribe between queuing and running.
                if(_onDatabaseStore != null)
                {
                    try
                    {
                        // A failure to queue the notification is swallowed, so it never surfaces
                        // from packet handling.
                        System.Threading.ThreadPool.QueueUserWorkItem(state =>
                        {
                            GenericPacket p = state as GenericPacket;
                            _onDatabaseStore?.Invoke("DatabaseQueue.onNewQueueObject", p);
                        }, packet.Clone());
                    }
                    catch (Exception)
                    {
                        //Ignore exception                        
                    }
                }
            }
        }

        /// <summary>
        /// String payloads are not supported by this queue; they are only logged as an error.
        /// </summary>
        public override void onNewQueueObject(string data)
        {
            Logger.Instance.Error("Invalid object.");
        }

        /// <summary>
        /// For zero detections it writes a fixed message. Otherwise it writes the scan report lines
        /// from `AntiVirusDAL`, joined with CRLF. An existing file is overwritten. An empty
        /// `OutputFilePath` makes `File.WriteAllBytes` throw, and that exception is caught and
        /// logged here.
        /// </summary>
        void generateCommandScannerReport(GenericPacket packet)
        {
            try
            {
                int malwaresCount = packet.GetIntValue("MalwaresDetected", 0);
                string outFile = packet.GetValue(Protocol.CommandScanner.OutputFilePath, "");

                Logger.Instance.Trace(string.Format("Generating command scanner report, malwares count: {0}, filePath:{1}", malwaresCount, outFile));
                if (malwaresCount == 0)
                {
                    File.WriteAllBytes(outFile, Encoding.UTF8.GetBytes("No malwares detected."));
                }
                else
                {
                    List<string> report = AntiVirusDAL.GetScanReport(packet.channelid);
                    string reportStr = String.Join("\r\n", report);
                    File.WriteAllBytes(outFile, Encoding.UTF8.GetBytes(reportStr));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
        }
    }
}
