/*
 * Reads and writes the myKids feature's policy packets, statistics and browsing-history reports by
 * handing each call to a newly created FeaturesDataAccess. Policy getters request policy strings
 * for one sub-type, take the first string whose sub-type matches and parse it into the matching
 * packet class. Report getters serialize a myKidsReportFilter and deserialize the first returned
 * record. No state is kept between calls, so the methods can be used in any order. Every method
 * except DeleteInSecuredItems catches any exception, logs it and returns null or false instead of
 * throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.WindowsAccounts;

namespace Jalvivik.ManagementConsole.Net
{
    public class FamilyProtectionDataAccess
    {
        /// <summary>
        /// Passes the single CleanLogsID key, with null as the third argument, to the service's
        /// DeleteInSecuredItems for the myKids feature and returns its result. There is no
        /// try/catch here, so service exceptions reach the caller.
        /// </summary>
        public bool DeleteInSecuredItems()
        {
            FeaturesDataAccess f = new FeaturesDataAccess();
            return f.DeleteInSecuredItems(FeatureType.myKidsFeature, new List<string> {MyKids.CleanLogsID}, null);
        }

        /// <summary>
        /// Returns the account list parsed from the first policy string whose sub-type is Windows
        /// accounts. It returns null when no string matches or when anything fails.
        /// </summary>
        public List<WindowsMember> GetWindowsAccounts()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetPolicies(FeatureType.myKidsFeature,
                    new List<string> {MyKids.SubTypeWindowsAccounts});
                // The loop returns on the first match, so later matching strings are ignored. A
                // null result list makes the foreach throw, and the catch below turns that into
                // null.
                foreach (string s in result)
                    if (GenericPacket.IsSubType(s, MyKids.SubTypeWindowsAccounts))
                    {
                        return new myKidsWindowsAccounts(s).Get();
                    }


                return null;
            }
            catch (System.Exception ex)
            {
                // The exception's full text is logged and then swallowed, so a null return can
                // mean either "not found" or "failed".
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Fetches the categories-map policy. FirstOrDefault yields null when no string has that
        /// sub-type.
        /// </summary>
        public myKidsCategoriesMapPacket GetDefaults()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> tmp =
                    featuresService.GetPolicies(FeatureType.myKidsFeature, new List<string> {MyKids.SubTypeCategoriesMap});
                string package =
                    tmp.FirstOrDefault(x => GenericPacket.IsSubType(x, MyKids.SubTypeCategoriesMap));
                // The null check keeps the packet constructor from ever being given a missing
                // string.
                return package == null ? null : new myKidsCategoriesMapPacket(package);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }


        /// <summary>
        /// Follows the same fetch, filter and parse steps as GetDefaults, for the global-settings
        /// sub-type.
        /// </summary>
        public myKidsGlobalSettingsPolicyPacket GetPolicies()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> tmp = featuresService.GetPolicies(FeatureType.myKidsFeature,
                    new List<string> {MyKids.SubTypeGlobalSett});
                string packet = tmp.FirstOrDefault(x => GenericPacket.IsSubType(x, MyKids.SubTypeGlobalSett));
                return packet == null ? null : new myKidsGlobalSettingsPolicyPacket(packet);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Follows the same steps for the user-collection sub-type. The result pairs with
        /// GetUserRules when saving through SetUsers.
        /// </summary>
        public myKidsUserCollectionPolicyPacket GetUsers()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> tmp = featuresService.GetPolicies(FeatureType.myKidsFeature,
                    new List<string> {MyKids.SubTypeUsers});
                string packet = tmp.FirstOrDefault(x => GenericPacket.IsSubType(x, MyKids.SubTypeUsers));
                return packet == null ? null : new myKidsUserCollectionPolicyPacket(packet);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }


        /// <summary>
        /// Requests myKids statistics for GlobalVar.Device with the fixed string argument "180". It
        /// converts each OverviewData entry into a MyKidsDashboardReport, keeping their order.
        /// </summary>
        public List<MyKidsDashboardReport> GetStatistics()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
               
                // A null response or null OverviewData throws inside the try, so the caller gets
                // null rather than an empty list.
                return featuresService.GetStatistics(FeatureType.myKidsFeature, GlobalVar.Device, "180").OverviewData.ConvertAll(x => x.DeserializeObject<MyKidsDashboardReport>());
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Follows the same fetch, filter and parse steps for the user-rules sub-type.
        /// </summary>
        public myKidsRulesCollectionPolicyPacket GetUserRules()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> tmp = featuresService.GetPolicies(FeatureType.myKidsFeature,
                    new List<string> {MyKids.SubTypeUserRules});
                string packet = tmp.FirstOrDefault(x => GenericPacket.IsSubType(x, MyKids.SubTypeUserRules));
                return packet == null ? null : new myKidsRulesCollectionPolicyPacket(packet);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Follows the same fetch, filter and parse steps for the scheduled-task sub-type,
        /// producing the scheduler settings object.
        /// </summary>
        public MyKidsTaskSchedularSetting GetSchedularSettings()
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> tmp = featuresService.GetPolicies(FeatureType.myKidsFeature,
                    new List<string> {MyKids.SubTypeScheduledTask});
                string packet = tmp.FirstOrDefault(x => GenericPacket.IsSubType(x, MyKids.SubTypeScheduledTask));
                return packet == null ? null : new MyKidsTaskSchedularSetting(packet);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Hands the packet object itself to the service's SetPolicies overload and returns its
        /// success flag, or false on any exception.
        /// </summary>
        public bool SetPolicies(myKidsGlobalSettingsPolicyPacket packet)
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                return featuresService.SetPolicies(FeatureType.myKidsFeature, packet);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return false;
            }
        }

        /// <summary>
        /// Serializes both packets to JSON and sends them in one SetPolicies call, users before
        /// rules, so both reach the service in a single request.
        /// </summary>
        public bool SetUsers(myKidsUserCollectionPolicyPacket packetUsers, myKidsRulesCollectionPolicyPacket packetRules)
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                return featuresService.SetPolicies(FeatureType.myKidsFeature, new List<string>
                    {packetUsers.ToJson(), packetRules.ToJson()});
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return false;
            }
        }

        /// <summary>
        /// Sends only the rules packet, as a one-item list of its JSON, through the list overload
        /// of SetPolicies.
        /// </summary>
        public bool SetRules(myKidsRulesCollectionPolicyPacket packet)
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                return featuresService.SetPolicies(FeatureType.myKidsFeature, new List<string>
                    {packet.ToJson()});
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return false;
            }
        }

        /// <summary>
        /// Like SetPolicies, passes the scheduler packet object directly to the service rather than
        /// converting it to JSON first.
        /// </summary>
        public bool SetSchedularSettings(MyKidsTaskSchedularSetting packet)
        {
            try
            {
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                return featuresService.SetPolicies(FeatureType.myKidsFeature, packet);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return false;
            }
        }

        /// <summary>
        /// Requests a DomainByCount report with TopX 10 for the given user and day range, then
        /// reads the first returned record as a category breakdown.
        /// </summary>
        public OverAllURLCategoryBreakDown GetOverAllURLCategoryBreakDown(string userID, int lastDays)
        {
            try
            {
               
                // The filter is serialized and sent as the history query. Across this class's
                // report methods only DesiredReport and TopX vary, while SID and LastDays come
                // from the arguments.
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 10, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.DomainByCount};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                // The ?. covers only a null list. An empty list makes First throw, and the catch
                // turns that into null.
                return result?.First().DeserializeObject<OverAllURLCategoryBreakDown>();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

       
        /// <summary>
        /// Asks for the same DomainByCount report as above but with TopX 0, and reads the first
        /// record as MyKidsUserDomainStatistics. A null or empty result returns null without going
        /// through the catch.
        /// </summary>
        public MyKidsUserDomainStatistics GetMyKidsUserDomainStatistics(string userID, int lastDays)
        {
            try
            {
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 0, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.DomainByCount};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                if (result == null)
                {
                    return null;
                }

                // Only the first record is read; any further records in the list are ignored.
                if (result != null && result.Count() > 0)
                {
                    return result.First().DeserializeObject<MyKidsUserDomainStatistics>();
                }
                else
                {
                    return null;
                }
                
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }
        
        /// <summary>
        /// Requests a History report with TopX 500. The whole history list is read from the first
        /// record alone, deserialized as List&lt;HistoryItem&gt;.
        /// </summary>
        public List<HistoryItem> GetHistory(string userID, int lastDays)
        {
            try
            {
               
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 500, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.History};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                // A null or empty result returns null, so callers cannot tell "no history" from a
                // failed call.
                if (result == null)
                {
                    return null;
                }

                if (result != null && result.Count() > 0)
                {
                    return result.First().DeserializeObject<List<HistoryItem>>();
                }
                else
                {
                    return null;
                }
                
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }
        
        /// <summary>
        /// Works like GetHistory, but with the AllowedDomains report type and the same TopX of 500.
        /// </summary>
        public List<HistoryItem> GetAllowedSitesHistory(string userID,int lastDays)
        {
            try
            {

              
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 500, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.AllowedDomains};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                if (result == null)
                {
                    return null;
                }

                if (result != null && result.Count() > 0)
                {
                    return result.First().DeserializeObject<List<HistoryItem>>();
                }
                else
                {
                    return null;
                }
                
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Works like GetHistory, but with the BlockedDomains report type and the same TopX of 500.
        /// </summary>
        public List<HistoryItem> GetBlockedSitesHistory(string userID,int lastDays)
        {
            try
            {

              
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 500, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.BlockedDomains};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                if (result == null)
                {
                    return null;
                }

                if (result != null && result.Count() > 0)
                {
                    return result.First().DeserializeObject<List<HistoryItem>>();
                }
                else
                {
                    return null;
                }
                
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Requests an AllowedDomainByCount report with TopX 15 and reads the first record as a
        /// list of DomainByCount entries.
        /// </summary>
        public List<DomainByCount> GetTopAllowedSites(string userID, int lastDays)
        {
            try
            {
               
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 15, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.AllowedDomainByCount};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                if (result == null)
                {
                    return null;
                }

                if (result != null && result.Count() > 0)
                {
                    return result.First().DeserializeObject<List<DomainByCount>>();
                }
                else
                {
                    return null;
                }
                
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        /// <summary>
        /// Works like GetTopAllowedSites, but with the DeniedDomainsByCount report type and the
        /// same TopX of 15.
        /// </summary>
        public List<DomainByCount> GetTopBlockedSites(string userID, int lastDays)
        {
            try
            {
               
                myKidsReportFilter topXFilter = new myKidsReportFilter
                    {TopX = 15, SID = userID, LastDays = lastDays, DesiredReport = MyKidsReportType.DeniedDomainsByCount};
                FeaturesDataAccess featuresService = new FeaturesDataAccess();
                List<string> result = featuresService.GetHistoryRecords(FeatureType.myKidsFeature,topXFilter.SerializesObject());
                if (result == null)
                {
                    return null;
                }

                if (result != null && result.Count() > 0)
                {
                    // The empty-list check above is what keeps First from throwing here.
                    return result.First().DeserializeObject<List<DomainByCount>>();
                }
                else
                {
                    return null;
                }
                
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Error – " + ex, false);
                return null;
            }
        }

        
    }
}
