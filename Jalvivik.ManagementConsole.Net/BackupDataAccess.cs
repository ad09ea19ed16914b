/*
 * Gives the management console typed access to backup and restore settings, reports and state by
 * wrapping FeaturesDataAccess calls for the backup and restore features. Most reads fetch a list
 * of JSON strings, take the first one and deserialize it with NewtonsoftHelper; writes serialize a
 * value and send it back as a one-element collection. Each method makes a new FeaturesDataAccess,
 * so nothing is cached or shared between calls. Failures inside the try blocks are logged and
 * become null or false, and unlike the other data-access classes here no Error event is raised.
 * The two cancel methods have no handler, so their exceptions reach the caller.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Backup;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Restore;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ManagementConsole.Net
{
    public class BackupDataAccess
    {

        public AccountStatus GetAccountStatus()
        {
            try
            {
                FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
                // The AccountStats enum member's name is passed as the filter text; an empty reply
                // makes First throw, which is logged and returns null.
                var jsonStatus = featuresDataAccess.GetQuickReport(FeatureType.BackupFeature, QuickReportFilter.AccountStats.ToString());

                return NewtonsoftHelper.DeserializeObject<AccountStatus>(jsonStatus.First(), true);
            }
             catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public BackupPolicy GetPolicies()
        {
            try
            {
                FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
                // Only the backup-policy subtype is requested, and BackupPolicyPacket builds the
                // BackupPolicy from whatever strings come back.
                var policies = featuresDataAccess.GetPolicies(
                        FeatureType.BackupFeature,
                        new List<string> { Backup.SubTypeBackupPolicy }
                );
                return BackupPolicyPacket.GetBackupProperties(policies);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public string GetAccountURL()
        {
            try
            {
                FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
                var policies = featuresDataAccess.GetPolicies(
                        FeatureType.BackupFeature,
                        new List<string> { Backup.SubTypeBackupDashboardUrl }
                );
                // The first string is returned as is; a null or empty list gives null without
                // anything being logged.
                if (policies != null && policies.Count > 0)
                {
                    return policies[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public bool SetPolicies(BackupPolicy policy)
        {
            try
            {
                FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
                // The policy is converted by BackupPolicyPacket.ToJson and sent as a
                // single-element list; any serializer error is caught and yields false.
                var policyStr = BackupPolicyPacket.ToJson(policy);
                return featuresDataAccess.SetPolicies(
                    FeatureType.BackupFeature,
                    new List<string> { policyStr }
                );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return false;
            }
        }

        public bool CancelBackup()
        {
            // No try block: any exception from FeaturesDataAccess propagates to the caller instead
            // of becoming false.
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            return featuresDataAccess.CancelScanNow(FeatureType.BackupFeature, Backup.BackupRequestChannelID);
        }

        public bool CancelRestore()
        {
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            // Same cancel call as CancelBackup, aimed at the restore feature and its request
            // channel ID.
            return featuresDataAccess.CancelScanNow(FeatureType.RestoreFeature, Restore.RestoreRequestChannelID);
        }

        public TaskSchedularSetting GetSchedularSettings()
        {
            try
            {
                var dataAccess = new FeaturesDataAccess();
                var schedule = dataAccess.GetPolicies(FeatureType.BackupFeature, new List<string>
                {
                    Backup.SubTypeBackupScheduler
                });
                // Keeps only a string whose subtype is the scheduler subtype; no match gives null,
                // and a null list makes FirstOrDefault throw, which is logged and returns null.
                var json = schedule.FirstOrDefault(r => GenericPacket.IsSubType(r, Backup.SubTypeBackupScheduler));
                return json == null ? null : new TaskSchedularSetting(json);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public bool SetSchedularSettings(
            TaskSchedularSetting packet)
        {
            try
            {
                var dataAccess = new FeaturesDataAccess();
                // Overwrites the subtype on the caller's own packet, so the object passed in stays
                // changed after the call; a null packet throws here and yields false.
                packet.subtype = Backup.SubTypeBackupScheduler;
                return dataAccess.SetPolicies(
                    FeatureType.BackupFeature,
                    new[] { packet }
                );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return false;
            }
        }

        public List<ScanStatistics> GetHistoryReport(
            int lastDays)
        {
            try
            {
                // The filter travels as JSON; lastDays is copied unchecked, so zero or negative
                // values reach the service as given.
                var filter = new BackupReportFilter
                {
                    LastDays = lastDays,
                    DesiredReport = BackupReportType.History
                };

                var service = new FeaturesDataAccess();
                var recordsJson = service.GetHistoryRecords(
                    FeatureType.BackupFeature,
                    NewtonsoftHelper.SerializesObject(filter)
                );
                // Null and empty replies both give null, so the caller cannot tell no records from
                // no reply; only the first string is deserialized, and it must hold the whole
                // list.
                if (recordsJson == null)
                    return null;
                if (recordsJson != null && recordsJson.Count() > 0)
                    return NewtonsoftHelper.DeserializeObject<List<ScanStatistics>>(recordsJson.First(), true);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public SummaryReport GetSummaryReport(
            int lastDays)
        {
            try
            {
                // Same request shape as GetHistoryReport, but asking for the Summary report type
                // and deserializing a single SummaryReport.
                var filter = new BackupReportFilter
                {
                    LastDays = lastDays,
                    DesiredReport = BackupReportType.Summary
                };

                var service = new FeaturesDataAccess();
                var recordsJson = service.GetHistoryRecords(
                    FeatureType.BackupFeature,
                    NewtonsoftHelper.SerializesObject(filter)
                );
                if (recordsJson == null)
                    return null;
                if (recordsJson != null && recordsJson.Count() > 0)
                    return NewtonsoftHelper.DeserializeObject<SummaryReport>(recordsJson.First(), true);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public List<RestoreItem> GetRestoreItem(string path)
        {
            try
            {
                var service = new FeaturesDataAccess();
                // The path is passed unchanged to the restore feature; only the first returned
                // string is read, and it must hold the whole item list.
                var restore = service.GetInSecuredItems(FeatureType.RestoreFeature, path);
                return NewtonsoftHelper.DeserializeObject<List<RestoreItem>>(restore.First(), true);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public string GetRestoreDestinationFolder()
        {
            try
            {
                var service = new FeaturesDataAccess();
                // A null subtype list is passed, and the first returned string is taken as the
                // complete RestorePolicy.
                var result = service.GetPolicies(
                    FeatureType.RestoreFeature,
                    null
                );

                var policy = NewtonsoftHelper.DeserializeObject<RestorePolicy>(
                    result.First(), true
                );
                return policy.RestoreDestination;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return null;
            }
        }

        public bool SetDestinationFolder(
            string destinationFolder)
        {
            try
            {
                var service = new FeaturesDataAccess();
                var result = service.GetPolicies(
                    FeatureType.RestoreFeature,
                    null
                );

                // Read-modify-write: the current policy is fetched and only RestoreDestination is
                // replaced, so its other fields are sent back unchanged rather than reset to
                // defaults.
                var policy = NewtonsoftHelper.DeserializeObject<RestorePolicy>(
                    result.First(), true
                );
                policy.RestoreDestination = destinationFolder;
                return service.SetPolicies(
                    FeatureType.RestoreFeature,
                    new List<string> { NewtonsoftHelper.SerializesObject(policy) }
                );
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return false;
            }
        }

        public bool IsRestoreEntitled(out string reason)
        {
            try
            {
                var service = new FeaturesDataAccess();
                // An empty string is passed as the extra argument; on any path without an
                // exception, reason is whatever the service call sets.
                return service.IsEntitled(FeatureType.RestoreFeature, string.Empty, out reason);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                // An out parameter must be assigned on every path, so the exception path supplies
                // its own text.
                reason = "Unknown Error.";
                return false;
            }
        }

        public bool IsRestoreRunning()
        {
            try
            {
                var access = new FeaturesDataAccess();
                var properties = access.GetSecureNowProperties(
                    FeatureType.RestoreFeature);
                // A null properties object throws here and is reported as not running.
                return properties.Running;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex.ToString());
                return false;
            }
        }
    }
}
