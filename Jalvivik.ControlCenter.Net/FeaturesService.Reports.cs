using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.Features;
using Jalvivik.Gateway.Events;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Features;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SMBEvents;

namespace Jalvivik.ControlCenter.Net
{
    public partial class FeaturesService : IFeaturesService, IBaseProduct
    {
        #region IFeaturesService Members
        /// <summary>
        /// Suspend Scan Now
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="channelid">the id for the cmd</param>
        /// <returns>true if success</returns>
        public bool SuspendScanNow(FeatureType feature, string channelid)
        {
            // Unknown is rejected before lookup so no feature is resolved for it. The same guard
            // opens each command below except ExecuteActions.
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            // If GetFeature returns null, the call below throws a NullReferenceException to the
            // caller. The other commands in this file follow the same pattern.
            var f = GetFeature(FeatureToType(feature));
            return f.SuspendScanNow(channelid);
        }

        /// <summary>
        /// Resume Scan Now
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="channelid">the id for the cmd</param>
        /// <returns>true if success</returns>
        public bool ResumeScanNow(FeatureType feature, string channelid)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            return f.ResumeScanNow(channelid);
        }

        /// <summary>
        /// Update Now
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="channelid">the id for the cmd</param>
        /// <param name="manualUpdate">whether the update was requested manually</param>
        /// <returns>true if success</returns>
        public bool UpdateNow(FeatureType feature, string channelid, bool manualUpdate)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            // manualUpdate is passed through unchanged. How a manual update differs is decided by
            // the feature.
            return f.UpdateNow(channelid, manualUpdate);
        }

        /// <summary>
        /// Cancel Update
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="channelid">the id for the cmd</param>
        /// <returns>true if success</returns>
        public bool CancelUpdateNow(FeatureType feature, string channelid)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            // The cancel goes to the feature's CancelUpdateNow, which stops the update running on
            // that channel.
            return f.CancelUpdateNow(channelid);
        }

        /// <summary>
        /// Get History
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>history records</returns>
        public List<string> GetHistoryRecords(FeatureType feature, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            return f.GetHistoryRecords(data);
        }

        /// <summary>
        /// Get Scan/Update Report
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="channelid">the id for the cmd</param>
        /// <returns>records</returns>
        public List<string> GetScanReport(FeatureType feature, string channelid)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            return f.GetScanReport(channelid);
        }

        /// <summary>
        /// Get Scan Detection Report
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="detectionID">the detection id</param>
        /// <param name="caller">caller</param>
        /// <returns>detection records</returns>
        public List<string> GetScanDetectionReport(FeatureType feature, string detectionID, string caller)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            // Both values are passed to the feature unchanged. The caller string is not checked
            // here.
            return f.GetScanDetectionReport(detectionID, caller);
        }

        /// <summary>
        /// Get Quick Report
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>quick report records</returns>
        public List<string> GetQuickReport(FeatureType feature, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            return f.GetQuickReport(data);
        }

        /// <summary>
        /// Get Full Report
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>full report records</returns>
        public List<string> GetFullReport(FeatureType feature, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            return f.GetFullReport(data);
        }

        /// <summary>
        /// Get Statistics
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="type">type for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>statistics records</returns>
        public FeatureStatistics GetStatistics(FeatureType feature, string type, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            // Unlike the other report commands, this one returns the feature's FeatureStatistics
            // object instead of a list of strings.
            return f.GetStatistics(type, data);
        }

        /// <summary>
        /// Get Inssecured Items
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>insecured items</returns>
        public List<string> GetInSecuredItems(FeatureType feature, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            return f.GetInSecuredItems(data);
        }

        /// <summary>
        /// Delete Inssecured Items
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="ids">items for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>true if success</returns>
        public bool DeleteInSecuredItems(FeatureType feature, List<string> ids, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            // The caller's list is handed over as the same instance, so any change the feature
            // makes to it is visible to the caller afterwards.
            return f.DeleteInSecuredItems(ids, data);
        }

        /// <summary>
        /// Restore Inssecured Items
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="ids">items for the cmd</param>
        /// <param name="data">data for the cmd</param>
        /// <returns>true if success</returns>
        public bool RestoreInSecuredItems(FeatureType feature, List<string> ids, string data)
        {
            if (feature == FeatureType.UnknownFeature)
            {
                throw new ArgumentException(@"Feature cannot be Unknown");
            }

            var f = GetFeature(FeatureToType(feature));
            // As with delete, ids and data are passed through as they are, and the result is the
            // feature's own success flag.
            return f.RestoreInSecuredItems(ids, data);
        }

        /// <summary>
        /// Update The Products/Features Info
        /// </summary>
        /// <param name="reasons">the due string</param>
        /// <param name="product">should process product info</param>
        /// <param name="avFeature">should process av feature info</param>
        /// <param name="myKidsFeature">should process mykids feature info</param>
        /// <returns>always true, the work runs in the background</returns>
        public bool ProductsInfoBuilder(string reasons, bool product, bool avFeature, bool myKidsFeature)
        {
            // The work runs on a separate task, so the caller returns at once. Results reach
            // listeners only through the EventsMgr events, never through the return value.
            Task task = new Task(() =>
            {
                // These are declared outside the try so the finally block can still reach epis
                // after a failure.
                Dictionary<ProductType, ProductInfo> epis = null;
                // Both stay null when their feature is not requested or not available, and the
                // event block relies on that.
                Dictionary<string, object> feature_av = null, feature_mykids = null;
                try
                {
                    Logger.Instance.Trace($"FeatureService OnProductsSecurityStatusChange invoked, as due to:{reasons}, product:{product}, avFeature:{avFeature}, mykidsFeature:{myKidsFeature}");
                    if (product)
                    {
                        // epis is created only on the product path. This lets the event block tell
                        // "not requested" (null) apart from "requested but no product present"
                        // (empty).
                        epis = new Dictionary<ProductType, ProductInfo>();
                        //push tel-info
                        var pInfo = new Dictionary<string, object>();
                        var pRef = new Dictionary<string, string>();
                        int issue = 0, total = 0;
                        List<string> fixes = null;
                        // Only the first present feature in this chain supplies fixes, checked in
                        // the order suite, backup, tuneup. The same list is then attached to every
                        // product entry below. The fixes == null tests are always true here, so
                        // the chain is decided by the null checks alone.
                        if (_productSuiteFeature != null && fixes == null)
                            fixes = ((BaseFeature)_productSuiteFeature)?.GetHistoryRecords("for_telemetry_data");
                        else if (_productBackupSAFeature != null && fixes == null)
                            fixes = ((BaseFeature)_productBackupSAFeature)?.GetHistoryRecords("for_telemetry_data");
                        else if (_productTuneupSAFeature != null && fixes == null)
                            fixes = ((BaseFeature)_productTuneupSAFeature)?.GetHistoryRecords("for_telemetry_data");

                        //ss
                        if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                        {
                            pRef.Clear();
                            // Each block starts from an empty dictionary whatever ran before.
                            // Without the Clear it could still hold the previous product's six
                            // keys: removed, buildNumber, isSecured, name, fixesCount and fixes.
                            pInfo.Clear();
                            // Each entry is reported as present, so removed is always false in
                            // this builder.
                            pInfo.Add("removed", false);
                            // "Unknown" is the fallback passed to GetProductBuildNumber for this
                            // product type.
                            pInfo.Add("buildNumber", OMCommon.GetProductBuildNumber(ProductType.SuiteProduct, "Unknown"));
                            // The out values issue and total are overwritten by each product
                            // block; only the returned secured flag is stored.
                            pInfo.Add("isSecured", IsProductTypeSecured(true, out issue, out total, ProductType.SuiteProduct));
                            // The suite entry uses the general suite description, while the
                            // stand-alone products below look up their name by tag.
                            pInfo.Add("name", SuiteTypeMgr.Instance.GetSuiteTypeDescription());
                            // fixesCount is a null boxed value, not 0, when no feature supplied
                            // history records.
                            pInfo.Add("fixesCount", fixes?.Count);
                            // The copy made below is shallow, so this same list instance ends up
                            // in every product's dictionary. A change to it through one entry
                            // shows in all of them.
                            pInfo.Add("fixes", fixes);
                            // pInfo is copied into a new dictionary because the same instance is
                            // cleared and refilled for the next product. Passing pInfo itself
                            // would leave every ProductInfo sharing one dictionary holding the
                            // last product's values.
                            var ss = new ProductInfo(ProductType.SuiteProduct, new Dictionary<string, object>(pInfo));
                            // Each product type is added at most once per run, so this Add cannot
                            // hit a duplicate key.
                            epis.Add(ProductType.SuiteProduct, ss);
                        }

                        // The three product checks are independent ifs, not a chain. Any
                        // combination can be present, and epis ends with 0 to 3 entries keyed by
                        // product type.
                        if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                        {
                            pRef.Clear();
                            // Without this Clear, Add("removed", ...) would throw an
                            // ArgumentException, because the key is still there from the suite
                            // block when that block ran. The same applies to the tuneup block.
                            pInfo.Clear();
                            pInfo.Add("removed", false);
                            pInfo.Add("buildNumber", OMCommon.GetProductBuildNumber(ProductType.BackupStandAloneProduct, "Unknown"));
                            pInfo.Add("isSecured", IsProductTypeSecured(true, out issue, out total, ProductType.BackupStandAloneProduct));
                            // The backup and tuneup names come from their own tags, so the
                            // stand-alone products never show the suite's description.
                            pInfo.Add("name", SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.BackupSA));
                            pInfo.Add("fixesCount", fixes?.Count);
                            pInfo.Add("fixes", fixes);
                            var backup = new ProductInfo(ProductType.BackupStandAloneProduct, new Dictionary<string, object>(pInfo));
                            epis.Add(ProductType.BackupStandAloneProduct, backup);
                        }

                        if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                        {
                            pRef.Clear();
                            pInfo.Clear();
                            pInfo.Add("removed", false);
                            pInfo.Add("buildNumber", OMCommon.GetProductBuildNumber(ProductType.TuneupStandAloneProduct, "Unknown"));
                            pInfo.Add("isSecured", IsProductTypeSecured(true, out issue, out total, ProductType.TuneupStandAloneProduct));
                            pInfo.Add("name", SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(SuiteTypeTag.TuneupSA));
                            pInfo.Add("fixesCount", fixes?.Count);
                            pInfo.Add("fixes", fixes);
                            var tuneup = new ProductInfo(ProductType.TuneupStandAloneProduct, new Dictionary<string, object>(pInfo));
                            epis.Add(ProductType.TuneupStandAloneProduct, tuneup);
                        }
                    }


                    // Antivirus telemetry is gathered only when it is both requested and the suite
                    // has antivirus, so the request flag alone is not enough.
                    if (avFeature && SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                    {
                        //sav
                        feature_av = (Dictionary<string, object>)GetFeature(FeatureToType(FeatureType.AntiVirusFeature)).GetTelemetryStatistics(GlobalVar.Device.ToString(), GlobalVar.ROIPeriod.ToString());
                    }
                    // MyKids telemetry needs the full web filtering feature, not just the caller's
                    // flag.
                    if (myKidsFeature && SuiteTypeMgr.Instance.HasFullWebFilteringFeature)
                    {
                        //mykids
                        feature_mykids = (Dictionary<string, object>)GetFeature(FeatureToType(FeatureType.myKidsFeature)).GetTelemetryStatistics(GlobalVar.Device.ToString(), GlobalVar.ROIPeriod.ToString());
                    }


                    // All three events are raised under the shared EventsMgr lock, so one
                    // background run publishes its product and feature updates together, not
                    // interleaved with another run's.
                    lock (EventsMgr.Locker)
                    {
                        // epis stays null when product is false, so no products event is raised.
                        // When product is true but no product flag matches, an empty dictionary is
                        // still published.
                        if (epis != null)
                            EventsMgr.OnProductsInfoChange(epis);
                        // The antivirus event is raised only when the dictionary has entries,
                        // while the MyKids event below is raised for any non-null dictionary, even
                        // an empty one.
                        if (feature_av?.Count > 0)
                            EventsMgr.OnFeatureSecurityStatusChange(ProductType.SuiteProduct, FeatureType.AntiVirusFeature, feature_av);//update to avm directly
                        // Telemetry for both features is fetched before this lock is taken, so
                        // only the event raising is serialised, not the gathering.
                        if (feature_mykids != null)
                            EventsMgr.OnFeatureSecurityStatusChange(ProductType.SuiteProduct, FeatureType.myKidsFeature, feature_mykids);//update to avm directly
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged. Any failure before the lock block leaves all
                    // three events unraised. An example is a telemetry result that is not a
                    // Dictionary<string, object>, which makes the cast throw InvalidCastException.
                    // A failure inside the lock block skips only the events after the one that
                    // failed.
                    Logger.Instance.Error("FeatureService ProductsInfoBuilder Error - " + e.Message, false);
                }
                finally
                {
                    // This inner try keeps the cleanup from letting an exception escape the task.
                    try
                    {
                        // When product was false, epis is null here. The exception from Clear is
                        // swallowed by the empty catch below.
                        epis.Clear();
                        // The dictionary cleared just above is the same instance that was passed
                        // to OnProductsInfoChange. A handler that keeps it sees it empty after
                        // this point and must copy it to keep the product entries.
                        epis = null;
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            // new Task creates the task unstarted, and Start queues it on the current
            // TaskScheduler. No reference is kept, so nothing waits for the task or observes when
            // it finishes.
            task.Start();
            // True means the task was started, not that the information was built or published.
            return true;
        }

        /// <summary>
        /// Execute Actions
        /// </summary>
        /// <param name="feature">feature for the cmd</param>
        /// <param name="actions">actions for the cmd</param>
        /// <returns>response actions</returns>
        public List<ResponseActionItem> ExecuteActions(FeatureType feature, List<RequestActionItem> actions)
        {
            // No Unknown guard here, so the value goes straight to FeatureToType and GetFeature.
            var f = GetFeature(FeatureToType(feature));
            // The actions list and the response list go through unchanged. Any check on the action
            // items is left to the feature.
            return f.ExecuteActions(actions);
        }

        #endregion
    }
}
