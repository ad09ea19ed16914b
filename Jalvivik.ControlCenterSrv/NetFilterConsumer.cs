/*
 * Routes network-filter event packets to the malware plugin and parental-control features, the
 * database queue and the event viewer. Each event is parsed into the reused inherited packet while
 * holding a lock on the instance. Values that background work needs are copied to locals first, so
 * the started tasks never read the packet after the next event resets it. Branches match on type
 * and subtype, and several end by signalling a named event, after a fixed pause in two cases. A
 * service status change refreshes three features and, on start, sends entitlement notices.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Features;

using Jalvivik.Features;
using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;

namespace Jalvivik.ControlCenterSrv
{
    public class NetFilterConsumer : EventConsumerBase
    {
        // Set() stores the Controller; the consumers use it as such.
        protected new Controller _object => (Controller)base._object;

        public override void OnNewEvent(EventItem eventItem)
        {
            try
            {
                // Events are serialized because every branch reads the same reused packet object.
                lock (this)
                {
                    _genericPacket.Reset();
                    _genericPacket.GetPacket(eventItem._data);

                    if (_genericPacket.IsEventOf(Protocol.NetFilter.MalPlgType, Protocol.NetFilter.AddExcludedDomain))
                    {
                        string domain = _genericPacket.GetValue("domain", "");
                        string namedEvent = _genericPacket.GetValue("NamedEvent", "");
                        // The exclusion runs on a task, so any exception it throws is not caught
                        // by the catch below.
                        Task tsk = new Task(() => {
                            Logger.Instance.Warn("NetFilter Malware Plugin : Request to add :" + domain + " domain");
                            MalwarePluginFeature feature = (MalwarePluginFeature)_object._featureWcfService.GetFeature(typeof(MalwarePluginFeature));
                            feature.AddExcludedDomain(domain);

                            if (!string.IsNullOrEmpty(namedEvent))
                            {
                                Logger.Instance.Warn("NetFilter Malware Plugin : Notifying " + namedEvent + " event that operation completed.");
                                Events.SignalNamedEvent(namedEvent);
                            }
                        });

                        tsk.Start();
                        return;
                    }
                    else if (_genericPacket.IsEventOf(Protocol.NetFilter.MalPlgType, Protocol.NetFilter.ExportExcludedDomainsTable))
                    {
                        string exportedFilePath = _genericPacket.GetValue("exportedFilePath", "");
                        string namedEvent = _genericPacket.GetValue("NamedEvent", "");
                        Task tsk = new Task(() => {
                            Logger.Instance.Warn("NetFilter Malware Plugin : Request to exportedFilePath :" + exportedFilePath);
                            ((MalwarePluginFeature)_object._featureWcfService.GetFeature(typeof(MalwarePluginFeature))).ExportExcludedDomainFile(exportedFilePath);

                            // The one-second pause comes between the export returning and the
                            // waiter being released.
                            if (!string.IsNullOrEmpty(namedEvent))
                            {
                                Thread.Sleep(1000);
                                Logger.Instance.Warn("NetFilter Malware Plugin : Notifying " + namedEvent + " event that operation completed.");
                                Events.SignalNamedEvent(namedEvent);
                            }
                        });

                        tsk.Start();
                        return;
                    }
                    else if (_genericPacket.IsEventOf(Protocol.NetFilter.MalPlgType, Protocol.NetFilter.SubTypeMalwareDetectPacket))
                    {
                        string sigName = _genericPacket.GetValue("MalwareName", "");
                        string itemPath = _genericPacket.GetValue("ItemPath", "");

                        Logger.Instance.Warn("NetFilter Malware Plugin malware detection " + sigName + ", " + itemPath);

                        // Every detection is queued for the database; only detections whose
                        // ItemType equals the URL value also go to the event viewer, and a missing
                        // ItemType reads as -1.
                        _object._databaseQueue.Push(_genericPacket, "");
                        if (_genericPacket.GetIntValue("ItemType", -1) == (int)ItemType.Url)
                            _object._eventViewer.Push(_genericPacket, "");

                        // Under automated tests, the raw data is also parsed as a scan-conclusion
                        // packet so its scan mode can be recorded.
                        if (AutoTestsMgr.Enabled == true)
                            AutoTestsMgr.RecrodConcludeScanResult(AVConcludeScanPacket.GetPacketEx(eventItem._data)._ScanMode, eventItem._data);
                    }
                    else if (_genericPacket.IsTypeOf(Protocol.NetFilter.MyKidsType))
                    {
                        // Email alert generated
                        if (_genericPacket.IsSubTypeOf(Protocol.NetFilter.ResponseEmailAlertGenerated))
                        {
                            string folder = _genericPacket.GetValue("ReportFolder", "");
                            Task tsk = new Task(() =>
                            {
                                Logger.Instance.Trace("MyKids ResponseEmailAlertGenerated at folder " + folder);
                                // Each alert read from the report folder is mailed in turn; the
                                // folder is deleted only after the loop, so an exception during
                                // mailing leaves it in place.
                                ObjectModule.MyKids.Reports.myKidsReportsGenerator.GetAlerts(folder).ForEach(x =>
                                {
                                    Gateway.Mailer.Send(x.From, x.FromDisplay, x.Subject, x.Body, ProductType.SuiteProduct);
                                });

                                Common.DirectoryHelper.DeleteAll(folder, true);
                            });

                            tsk.Start();
                        }
                        // Site request
                        else if (_genericPacket.IsSubTypeOf(Protocol.NetFilter.AddSiteRequest))
                        {
                            string domain = _genericPacket.GetValue("Domain", "");
                            // UserID defaults to -1 when absent and is passed to allowDomain
                            // unchanged.
                            int userID = _genericPacket.GetIntValue("UserID", -1);
                            string namedEvent = _genericPacket.GetValue("NamedEvent", "");

                            Task tsk = new Task(() =>
                            {
                                Logger.Instance.Trace(
                                    string.Format("MyKids - Request to exclude '{0}' for userID: {1}", 
                                    domain, 
                                    userID));

                                MyKidsFeature feature = (MyKidsFeature)_object._featureWcfService.GetFeature(typeof(MyKidsFeature));
                                // When the feature lookup returns null, the call is skipped, but
                                // the named event is still signalled afterwards.
                                feature?.allowDomain(domain, userID);

                                if (!string.IsNullOrEmpty(namedEvent))
                                {
                                    // Waits five seconds (5 * 1000 ms) before signalling.
                                    Thread.Sleep(5 * 1000);
                                    Events.SignalNamedEvent(namedEvent);
                                }
                            });

                            tsk.Start();
                        }
                    }
                    else if (_genericPacket.IsEventOf(Protocol.NetFilter.ServiceType, Protocol.NetFilter.SubTypeServiceStatus))
                    {
                        // Each of the three features is told about the status change; a lookup
                        // that returns null is skipped by the null-conditional call.
                        Logger.Instance.Trace("NetFilter Service status change:" + eventItem._data);

                        ((MyKidsFeature)_object._featureWcfService.GetFeature(typeof(MyKidsFeature)))?._onSecureStatusChange("NetFilterConsumer:ServiceStatus");
                        ((IDTheftFeature)_object._featureWcfService.GetFeature(typeof(IDTheftFeature)))?._onSecureStatusChange("NetFilterConsumer:ServiceStatus");
                        ((MalwarePluginFeature)_object._featureWcfService.GetFeature(typeof(MalwarePluginFeature)))?._onSecureStatusChange("NetFilterConsumer:ServiceStatus");

                        // Only the exact value "start" sends entitlement notices; any other value,
                        // or a missing one read as empty, stops after the feature updates.
                        if (_genericPacket.GetValue("Service", "") == "start" )
                        {
                            // Each plugin is told whether its component is still entitled: an
                            // expired AM component sends false to the malware plugin, while PR is
                            // checked separately for the parental plugin.
                            EntitlmentStatusPacket statusPacket = new EntitlmentStatusPacket();

                            statusPacket.NotifyNetFilterAMPlugin(
                                EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.AM) == false
                                );

                            new EntitlmentStatusPacket().NotifyNetFilterMyKidsPlugin(
                                EntitlementMgr.IsExpired(ProductType.SuiteProduct, EntitlementComp.PR) == false
                                );
                        }
                    }
                    else
                    {
                        // Reached when no branch matched, for example a malware-plugin type with
                        // another subtype; a parental-control type with an unknown subtype ends
                        // silently inside its own branch instead.
                        Logger.Instance.Error("Invalid packet type : " + _genericPacket.type, false);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while the lock is held are logged here; task bodies run
                // later, outside this catch.
                Jalvivik.Common.Logger.Instance.Error(String.Format("NetFilterConsumer Error - {0}, data:{1}", ex.Message, eventItem._data ?? "Empty"));
            }
        }
    }
}
