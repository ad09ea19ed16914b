/*
 * Builds, for one device, a per-suite breakdown of feature overview reports and an overall
 * protection status. The comma-separated suite tags are parsed, and each tag is mapped to a fixed
 * set of features. How many days ago the device last synced decides what each feature gets: an
 * unresponsive placeholder report, or a report built from the device packet's statistics and
 * overview getters. One dictionary is reused across suites and copied into the result once per
 * suite. Every protection flag gathered along the way feeds the final status, and errors are
 * logged and stop processing.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule.Packets.Devices
{
    public class OverviewStatGate
    {
        /// <summary>
        /// Returns one entry per suite tag that produced at least one feature item, in tag order.
        /// stat is set only when the whole run succeeds, so it stays Status.NotSet after an
        /// exception, such as an unknown tag name in Enum.Parse or an unparsable LastSyncDate.
        /// </summary>
        public static List<KeyValuePair<SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>> GetDeviceOverviewStats(DevicePacket devicePacket, double unresponsiveDeviceIntervalDays, out Status stat)
        {
            List<KeyValuePair<SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>> suiteOverviewsList = new List<KeyValuePair<SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>>();
            Dictionary<FeatureType, OverviewItem> featureOverviewStatsPair= new Dictionary<FeatureType, OverviewItem>();
            List<FeatureType> featureTypeList = new List<FeatureType>();
            stat = Status.NotSet;
            DeviceReport info = null;
            DeviceReport deviceReport = null;
            // Collects one protection flag per feature that reported one, across all suites; an
            // empty list later counts as protected.
            List<bool> boolListOfFeaturesPerSuteTypes = new List<bool>();
            try
            {
                // Empty, whitespace-only and repeated entries are dropped, so "ISS,,Premium,ISS"
                // yields ISS and Premium in that order.
                List<string> list = devicePacket.Device.SuiteTypes.Split(',').ToList().Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                List<SuiteTypeTag> suiteTagList = new List<SuiteTypeTag>();
                list.ForEach(x => suiteTagList.Add((SuiteTypeTag)Enum.Parse(typeof(SuiteTypeTag), x)));
                //get last sync time
                string text = string.Empty;
                string lastSyncTimeAgo = string.Empty;
                // LastSyncDate is parsed as a DateTimeOffset and taken in UTC, so the day
                // difference below is measured against DateTime.UtcNow.
                DateTime lastJoinLocalTime = DateTimeOffset.Parse(devicePacket.Device.LastSyncDate).UtcDateTime;
                // diff in days
                double diff = (DateTime.UtcNow - lastJoinLocalTime).TotalDays;
                foreach (var tag in suiteTagList)
                {
                    // Per-suite state is reset here because the dictionary and the feature list
                    // are shared between iterations.
                    deviceReport = null;
                    info?.ReportLines.Clear();
                    featureOverviewStatsPair?.Clear();
                    info = null;
                    featureTypeList?.Clear();
                    // A tag with no case leaves the feature list empty, so no items are gathered
                    // and that suite is left out of the result.
                    switch (tag)
                    {
                        case SuiteTypeTag.AntiVirus:
                            featureTypeList.Add(FeatureType.AntiVirusFeature); break;
                        case SuiteTypeTag.ISS:
                        case SuiteTypeTag.ISP:
                            featureTypeList.Add(FeatureType.AntiVirusFeature); break;
                        case SuiteTypeTag.PremiumNoTuneup:
                            featureTypeList.Add(FeatureType.AntiVirusFeature);
                            featureTypeList.Add(FeatureType.BackupFeature); break;
                        case SuiteTypeTag.Premium:
                        case SuiteTypeTag.Unlimited:
                        case SuiteTypeTag.Ultimate:
                            featureTypeList.Add(FeatureType.AntiVirusFeature);
                            featureTypeList.Add(FeatureType.TuneupFeature);
                            featureTypeList.Add(FeatureType.VulnerabilityFeature);
                            featureTypeList.Add(FeatureType.BackupFeature); break;
                        case SuiteTypeTag.TuneupSA:
                            featureTypeList.Add(FeatureType.TuneupSAFeature);
                            featureTypeList.Add(FeatureType.VulnerabilitySAFeature); break;
                        case SuiteTypeTag.BackupSA:
                            featureTypeList.Add(FeatureType.BackupSAFeature); break;
                    }
                    FeatureStatistics featureStatistics = null;
                    foreach (FeatureType type in featureTypeList)
                    {
                        //if it isn't contacting us, then show it as offline
                        if (diff >= unresponsiveDeviceIntervalDays)
                        {
                            // Offline path: every feature in the suite gets a status line plus a
                            // recommendation line carrying a soft-delete action, and is marked
                            // UnResponsive.
                            deviceReport = new DeviceReport();
                            deviceReport.Name = devicePacket.Device.Name;
                            deviceReport.ImageUrl = devicePacket.Device.ImageURL;
                            // A minimum date, or one HasNeverHappened accepts, gets the
                            // never-phoned text; otherwise the text is formatted with a relative
                            // time computed from LastSyncDate converted to local time.
                            if (lastJoinLocalTime == DateTime.MinValue || (CommonHelper.HasNeverHappened(lastJoinLocalTime)))
                            {
                                text = ResourceMgr.Instance.GetStringValue("JID_UnknownDeviceStatusNeverPhoned", string.Empty);
                                lastSyncTimeAgo = string.Empty;
                            }
                            else
                            {
                                lastSyncTimeAgo = OMCommon.TimeAgoEx(CommonHelper.ConvertToLocalTime(devicePacket.Device.LastSyncDate));
                                text = string.Format(ResourceMgr.Instance.GetStringValue("JID_UnknownDeviceStatus", string.Empty), lastSyncTimeAgo);
                            }
                            deviceReport.ReportLines.Add(new ReportLine(text, lastSyncTimeAgo, ReportSeverity.Low, false, "", ""));
                            deviceReport.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_UnknownDeviceRecommendation"), string.Empty, ReportSeverity.None, true, ResourceMgr.Instance.GetStringValue("JID_DeleteDeviceButton", string.Empty), DeviceAction.SoftDelete.ToString(), false));
                            // This flag is recorded, but in this case the final status is
                            // UnResponsive whatever the flags say.
                            boolListOfFeaturesPerSuteTypes.Add(deviceReport.Protected);
                            featureOverviewStatsPair.Add(type, new OverviewItem() { deviceReport = deviceReport, status = Status.UnResponsive });
                        }
                        else
                        {
                            //Device is contacting us. Get the status for each feature
                            featureStatistics = null;
                            deviceReport = null;
                            // If GetStatistics returns null or has no entry for this type,
                            // featureStatistics stays null and the placeholder branch below runs.
                            devicePacket.GetStatistics()?.TryGetValue(type, out featureStatistics);

                            if (featureTypeList.Contains(type))
                            {
                                // No statistics for this feature, so the report is built from
                                // IsFeatureSecured alone. A null answer adds neither a flag nor a
                                // protection line and leaves only the unknown-feature
                                // recommendation. The item is still marked UnResponsive even
                                // though the device is syncing.
                                if (featureStatistics == null)
                                {
                                    bool? isSecured = devicePacket.IsFeatureSecured(type);
                                    deviceReport = new DeviceReport();
                                    deviceReport.Name = devicePacket.Device.Name;
                                    deviceReport.ImageUrl = devicePacket.Device.ImageURL;
                                    if (isSecured != null)
                                    {
                                        boolListOfFeaturesPerSuteTypes.Add(isSecured.Value);
                                        if ((bool)isSecured)
                                            deviceReport.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_Protected", string.Empty), string.Empty, ReportSeverity.Normal, false, "", ""));
                                        else
                                            deviceReport.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetStringValue("JID_NotProtected", string.Empty), string.Empty, ReportSeverity.High, false, "", ""));
                                    }
                                    deviceReport.ReportLines.Add(new ReportLine(ResourceMgr.Instance.GetValue("JID_UnknownDeviceFeature"), string.Empty, ReportSeverity.None, true, ResourceMgr.Instance.GetStringValue("JID_DeleteDeviceButton", string.Empty), DeviceAction.SoftDelete.ToString(), false));
                                    featureOverviewStatsPair.Add(type, new OverviewItem() { deviceReport = deviceReport, status = Status.UnResponsive });
                                }
                                else
                                {
                                    // deviceReport is reset for each feature above, so each
                                    // feature fetches its own overview data.
                                    if (type == FeatureType.AntiVirusFeature)
                                        info = deviceReport == null ? devicePacket.GetSecurityOverviewData(false, true) : deviceReport;
                                    else if (type == FeatureType.BackupFeature)
                                        info = deviceReport == null ? devicePacket.GetBackupOverviewData(type, true) : deviceReport;
                                    else if (type == FeatureType.TuneupFeature)
                                        info = deviceReport == null ? devicePacket.GetTuneupOverviewData(type, true) : deviceReport;
                                    else if (type == FeatureType.VulnerabilityFeature)
                                        info = deviceReport == null ? devicePacket.GetVulnerabilityScanOverviewData(type, true) : deviceReport;
                                    //SA types
                                    else if (type == FeatureType.TuneupSAFeature)
                                        info = deviceReport == null ? devicePacket.GetTuneupOverviewData(type, true) : deviceReport;
                                    else if (type == FeatureType.VulnerabilitySAFeature)
                                        info = deviceReport == null ? devicePacket.GetVulnerabilityScanOverviewData(type, true) : deviceReport;

                                    // A feature type with no getter above, or a getter that
                                    // returns null, adds no item and no flag.
                                    if (info != null)
                                    {
                                        boolListOfFeaturesPerSuteTypes.Add(info.Protected);
                                        // NotSet here is resolved after the feature loop from
                                        // IsFeatureSecured.
                                        featureOverviewStatsPair.Add(type, new OverviewItem() { deviceReport = info, status = Status.NotSet });
                                    }
                                }
                            }
                        }
                    }
                    //update status if it wasn't set
                    if (featureOverviewStatsPair?.Count > 0)
                    {
                        foreach (var item in featureOverviewStatsPair)
                        {
                            // Only items from the statistics path reach this; a null from
                            // IsFeatureSecured leaves them NotSet.
                            if (item.Value.status == Status.NotSet)
                            {
                                bool? isSecured = devicePacket.IsFeatureSecured(item.Key);
                                if (isSecured != null)
                                    item.Value.status = isSecured.Value ? Status.Protected : Status.NotProtected;
                            }
                        }
                        // Serializing and deserializing yields a separate dictionary, so the Clear
                        // calls on the reused one at the next suite and in finally do not empty
                        // what was stored.
                        suiteOverviewsList.Add(new KeyValuePair<SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>(tag, featureOverviewStatsPair.SerializesObject().DeserializeObject<Dictionary<FeatureType, OverviewItem>>()));
                    }
                }

                // Worked example: flags [true, false, true] give NotProtected, while [true, true]
                // or no flags give Protected. A sync gap at or beyond the interval gives
                // UnResponsive regardless of the flags.
                if (diff >= unresponsiveDeviceIntervalDays)
                    stat = Status.UnResponsive;
                else
                    stat = (boolListOfFeaturesPerSuteTypes.Count == 0) ? Status.Protected : boolListOfFeaturesPerSuteTypes.Where(x => !x).Any() ? Status.NotProtected : Status.Protected;

            }
            catch (Exception e)
            {
                // Only the message is logged; suites already added stay in the returned list.
                Logger.Instance.Error("GetDeviceOverviewStats Error - " + (e.Message));
            }
            finally
            {
                // Runs after the per-suite copies were taken, so clearing these shared objects
                // leaves the returned data intact.
                featureTypeList?.Clear();
                deviceReport?.ReportLines.Clear();
                info?.ReportLines.Clear();
                featureOverviewStatsPair?.Clear();
                info = null;
                deviceReport = null;
            }
            return suiteOverviewsList;
        }
    }
}
