/*
 * Starts, stops, suspends and resumes a group of static managers: geolocation, two event managers,
 * entitlement and devices. It also routes scheduler timer callbacks to periodic sync and
 * background work. OnStart must run first, because it loads the private policy and picks the
 * product type, and OnSchedulerNotify reads both. Config updates raised by RequestConfigClientMgr
 * are passed on through the Gateway's own event. A separate static Mailer posts an email request
 * as JSON and reports only whether it succeeded.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.Gateway.Entitlement;
using Jalvivik.Gateway.Events;
using Jalvivik.Gateway.Events2;
using Jalvivik.Gateway.GeoLocation;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMB.Policies;
using Jalvivik.ObjectModule.TaskSchedular;
using Jalvivik.ObjectModule.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Gateway
{
    public class Gateway : IBaseProduct
    {
        public delegate void onConfigUpdate(string type, string content);

        object _object;
        /// <summary>
        /// Set once in OnStart and handed to the geolocation and command tasks that
        /// OnSchedulerNotify starts.
        /// </summary>
        ProductType _productType;
        /// <summary>
        /// Loaded in OnStart, and OnSchedulerNotify reads SubmitGeoLocation and CommandsEnabled
        /// from it, so OnStart must come before any scheduler callback.
        /// </summary>
        PrivatePolicy _privatePolicy;
        /// <summary>
        /// Raised by the relay handler with the type and content received from
        /// RequestConfigClientMgr.
        /// </summary>
        public event onConfigUpdate _onConfigUpdate;

        public bool UpdateDevice(Dictionary<FeatureType, FeatureStatistics> featuresStats, Dictionary<EntitlementComp, EntitlementFeature> dicEntitlement, Dictionary<FeatureType, ReportLine> dicBanners, bool uploadCloud)
        {
            return DevicesMgr.Update(featuresStats, dicEntitlement, dicBanners, uploadCloud);
        }

        public bool OnStart(object privateData = null)
        {
            _object = privateData;

            _privatePolicy = PrivatePolicy.Load();

            // Checks run in priority order: antivirus or suite beats standalone backup, which
            // beats standalone tuneup. With none of these present the product is still treated as
            // a suite.
            if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
            {
                _productType = ProductType.SuiteProduct;
            }
            else if (SuiteTypeMgr.Instance.HasStandAloneBackup)
            {
                _productType = ProductType.BackupStandAloneProduct;
            }
            else if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
            {
                _productType = ProductType.TuneupStandAloneProduct;
            }
            else
            {
                _productType = ProductType.SuiteProduct;
            }

            // Adds a handler on every OnStart call, so calling OnStart twice would pass each
            // update on twice.
            RequestConfigClientMgr._onConfigUpdate += RequestConfigClientMgr__onConfigUpdate;
            
            GeoLocationMgr.OnStart(_privatePolicy);

            EventsMgr2.OnStart(null);
            
            // Entitlement is loaded before its token is copied to Web, and the device load and
            // EventsMgr start run only after that.
            Entitlement.EntitlementMgr.Load(true);
            Web.AuthBearerToken = EntitlementMgr.AuthToken;
            DevicesMgr.Load();
            
            EventsMgr.OnStart(null);

            return true;
        }

        /// <summary>
        /// Any exception thrown by a subscriber is caught and logged here rather than going back
        /// into RequestConfigClientMgr.
        /// </summary>
        private void RequestConfigClientMgr__onConfigUpdate(string type, string content)
        {
            try
            {
                if (_onConfigUpdate != null)
                {
                    _onConfigUpdate(type, content);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RequestConfigClientMgr__onConfigUpdate Error - " + ex.Message, false);
            }
        }

        /// <summary>
        /// The event managers are stopped first and their results are not checked, so the return
        /// value is GeoLocationMgr's alone.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            EventsMgr2.OnStop(threads, tasks);
            
            EventsMgr.OnStop(threads, tasks);

            return GeoLocationMgr.OnStop(threads, tasks);
        }

        public bool OnEarlyResume()
        {
            return true;
        }
        
        public bool OnResume()
        {
            EventsMgr2.OnResume();
            
            EventsMgr.OnResume();
            
            GeoLocationMgr.OnResume();

            return true;
        }

        public bool OnSuspend()
        {
            EventsMgr2.OnSuspend();
            
            EventsMgr.OnSuspend();
            
            GeoLocationMgr.OnSuspend();

            return true;
        }

        /// <summary>
        /// Each check is separate, so one callback can enter several branches. For example, a
        /// queued interval update starts the command task on any callback type, not only
        /// GET_COMMANDS.
        /// </summary>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
            if (args.CBType == CBType.ONE_MIN_TIMER)
            {
                MessagesMgr.ShowNextLinkMessage("");
            }

            // Runs inline on the callback thread in a fixed order: updater import, entitlement
            // sync, device sync, then messages.
            if (args.CBType == CBType.TWENTY_FOUR_HOURS_TIMER)
            {
                UpdaterMgr.Instance.ImportUpdaterExports();

                string debugMsg;
                EntitlementMgr.Sync(false, out debugMsg);            

                DevicesMgr.Sync(null);

                SyncMessages("Gateway OnSchedulerNotify");
            }

            if (LocalConfig.Connectivity.RequestConfigUpdateOn && args.CBType == CBType.ONE_HOUR_TIMER)
            {
                RequestConfigClientMgr.Sync();
            }

            // The refresh runs on a new task so the callback returns without waiting for it.
            if (args.CBType == CBType.SUBMIT_GEO_LOCATION && _privatePolicy.SubmitGeoLocation)
            {
                new Task(() => { GeoLocationMgr.Refresh(_productType); }).Start();
            }

            if (_privatePolicy.CommandsEnabled)
            {
                if (args.CBType == CBType.GET_COMMANDS || CommandsMgr.IsRequestIntervalUpdateQueued())
                {
                    new Task(() => { CommandsMgr.GetCommands(_productType); }).Start();
                }
            }

            // The same device and message sync as the 24-hour branch, but run on a background
            // task.
            if (args.CBType == CBType.SIX_HOURS_TIMER)
            {
                new Task(() =>
                {
                    DevicesMgr.Sync(null);
                    SyncMessages("Gateway OnSchedulerNotify");
                }).Start();
            }

            // Entitlement sync runs inline here, while the config sync, when enabled, is started
            // in the background.
            if (args.CBType == CBType.ON_START_UP_5_MIN)
            {
                string debugMsg;
                EntitlementMgr.Sync(false, out debugMsg);

                if (LocalConfig.Connectivity.RequestConfigUpdateOn)
                {
                    new Task(() => { RequestConfigClientMgr.Sync(); }).Start();
                }
            }
        }

        public bool SyncMalwarePolicies(out string debugMsg)
        {
            return RequestConfigClientMgr.SyncMalwarePolicies(out debugMsg);
        }

        public bool SyncWebFilteringPolicies(out string debugMsg)
        {
            return RequestConfigClientMgr.SyncWebFilteringPolicies(out debugMsg);
        }

        public bool SyncCommonPolicies(out string debugMsg)
        {
            return RequestConfigClientMgr.SyncCommonPolicies(out debugMsg);
        }

        public bool SyncPrivatePolicies(out string debugMsg)
        {
            return RequestConfigClientMgr.SyncPrivatePolicies(out debugMsg);
        }

        /// <summary>
        /// The caller's label in by only goes into the warning, so a skipped run shows where it
        /// came from.
        /// </summary>
        public void SyncMessages(string by)
        {
            // Any active IPM, or no logged-in user, skips this run rather than queuing it.
            if (MessagesMgr.ConcurrentIPMsCount == 0)
            {
                //gui not necessarily should be active (ex: on machine start). but who is logged should be. if not skip this run
                if (CommonHelper.IsAnyUserLogged())
                {
                    MessagesMgr.Sync();
                }
                else
                {
                    Logger.Instance.Warn(by + " - Will skip syncing new messages since no user is logged", false);
                }
            }
            else
            {
                Logger.Instance.Warn(string.Format("{0} - Will skip syncing new messages since {1} IPMs are active.",
                    by, MessagesMgr.ConcurrentIPMsCount), false);
            }
        }

        /// <summary>
        /// Fetches the heartbeat URL and reads Result.Ticks from the JSON body as a tick count.
        /// Returns DateTime.MinValue when the request fails, Result is missing, or any exception is
        /// thrown.
        /// </summary>
        public DateTime GetServerUTCTime()
        {
            try
            {
                var result = Web.GetEx(URLs.HeartBeatURL, "", "", null, false);
                if (result.IsSuccess)
                {
                    using (var reader = new JsonTextReader(new System.IO.StringReader(result.Response)))
                    {
                        // With date parsing off, Ticks stays raw text until Convert.ToInt64 parses
                        // it below.
                        reader.DateParseHandling = DateParseHandling.None;
                        var serverTime = (JObject)JObject.Load(reader)["Result"];
                        if(serverTime != null)
                        {
                            // The result has an unspecified Kind. For example, ticks 0 gives
                            // midnight of year 1.
                            return new DateTime(Convert.ToInt64(serverTime["Ticks"].ToString()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetServerUTCTime Error - " + ex.Message, true);
            }
            return DateTime.MinValue;
        }
    }

    public static class Mailer
    {
        /// <summary>
        /// Returns true only when the POST reports success; exceptions are logged and yield false.
        /// </summary>
        public static bool Send(string from, string fromDisplay, string subject, string htmlBody, ProductType productType)
        {
            try
            {
                Logger.Instance.Trace("Mailer Send - Request to send email, subject:" + subject);

                // The client header values depend on productType and are sent with the request.
                List<KeyValuePair<string, string>> headerValues = Web.GetClientHeaderValues(productType);

                // The sender is the display name followed by the address in angle brackets with no
                // space, so fromDisplay X and from Y give X<Y>.
                string json = NewtonsoftHelper.SerializesObject(new Dictionary<string, string>
                {
                    { "from", fromDisplay + "<" + from + ">" },
                    { "subject", subject },
                    { "body", htmlBody }
                });

                var result = Web.PostEx(URLs.DevicesSendEmail, json, "", true, headerValues, false, "");

                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Mailer Send Error - " + ex.Message, false);
            }
            return false;
        }
    }
}
