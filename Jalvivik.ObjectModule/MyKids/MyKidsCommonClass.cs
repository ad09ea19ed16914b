/*
 * Holds the children-module settings types and the manager that keeps a user list and a rule list
 * in step. MyKidsManager wraps three packets: a user collection, a rule collection and a
 * category-defaults map. CreateUser assigns a free ID and an age when needed, builds or clones a
 * rule, and then writes both the user and the rule. DeleteUser and UpdateUser touch both
 * collections and report success only when both succeed.
 * MyKidsDashboardReport.SyncWithWindowsAccounts refreshes report rows against local and domain
 * Windows accounts and moves the all-profiles row to the front. The other classes are settings
 * holders whose constructors set the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.WebFiltering;
using System.Security.AccessControl;
using Jalvivik.ObjectModule.WindowsAccounts;
using Jalvivik.ObjectModule.TaskSchedular;

namespace Jalvivik.ObjectModule.MyKids
{
    /// <summary>
    /// Child global settings
    /// This set presumes 0 - means children is disabled. Any access 
    /// is immidiately processed. Else (1) - Children is enabled.
    /// If the parent email account is non-empty then option to report blocked sites is enabled. 
    /// </summary>

    public class MyKidsGlobalSettings
    {
        public bool isEnabled = false; //0 - disabled ; 1- enabled;
        public int currentLoggedUserID = -1;
        public string currentLoggedUserName = string.Empty;
        public string parentEmailAccount = string.Empty; //empty string will disable emailing

        public MyKidsTime timeZoneSettings;
        public MyKidsAlertsSettigns alertSettings;
        public MyKidsBlockSettings blockSettings;
        public MyKidsOverrideSettings overrideSettings;
        public MyKidsEmailReportsSettings reportSettings;

        public eMyKidsAccessStatus statusOnError = eMyKidsAccessStatus.eMyKidsAccessStatus_Allowed;

        public PluginProtocolFilterType httpsFilterType = PluginProtocolFilterType.ProtocolFilterType_AllApplications;
        public PluginProtocolFilterType httpFilterType = PluginProtocolFilterType.ProtocolFilterType_AllApplications;
        public StorageType StorgeProperties = Jalvivik.ObjectModule.WebFiltering.StorageType.StorageType_Domain;
        public string version = string.Empty;
    }

    public class MyKidsTime
    {
        public int GMTOffset;
        public int TimeZoneID; //friednly name id only
        public bool AdjustForDaylightSavings;
        public MyKidsTime()
        {
            TimeZoneID = 0;
            GMTOffset = -1;
            AdjustForDaylightSavings = false;
        }
    }

    public class MyKidsEmailReportsSettings
    {
        public bool     SendReports;
        public bool     SendDetailedReports;
        public int      DaysOfHistory;
        public eMyKidsEmailReportsInterval  SendInterval;
        public int      OnDayOfWeek;
        public int      OnDayOfMonth;

        public eMyKidsEmailReportsFormat    ReportFormat;
        public string                       ReportPassword;

        /// <summary>
        /// Defaults leave reports off, set the interval and format to their Unknown values, and
        /// leave the password empty.
        /// </summary>
        public MyKidsEmailReportsSettings() 
        {
            SendReports = SendDetailedReports = false;
            DaysOfHistory = 0;
            SendInterval = eMyKidsEmailReportsInterval.eMyKidsSendInterval_Unknown;
            OnDayOfWeek = OnDayOfMonth = 0;
            ReportFormat = eMyKidsEmailReportsFormat.eMyKidsEmailReportsFormat_Unknown;
            ReportPassword = string.Empty;
        }
    }

    public class MyKidsAlertsSettigns //User needs to set the #to notified criteria for each since each may differ in import 
    {
        public int AccessAttempts; //i.e. How many times a child tried to access the children's module
        public int OverrideAttempts; //username/password for the override was entered incorrectly {'n'} times
        public int AdminLoginAttempts; //Administrator username and password were attempted without parent login {'n'} times
        public int BlockedAttempts; //A blocked website was attempted {'n'} times
        public int TamperAttempts; //'n' people tried to change files, permissions, registry without an administrator login
        public int AlertsIntervalMinutes; //Interval to store up on events and allow only 1 message per (see this + TYPE) event once in AlertsIntervalMinutes. I.e. if we set it to 10 in 10 minutes there will be only 1 message per TYPE at best.     


        /// <summary>
        /// Each attempt threshold starts at 5 and the alert interval at 20 minutes.
        /// </summary>
        public MyKidsAlertsSettigns()
        {
            AccessAttempts = OverrideAttempts = AdminLoginAttempts = BlockedAttempts = TamperAttempts = 5;
            AlertsIntervalMinutes = 20;
        }
        
        /// <summary>
        /// Returns the fixed string "10" and reads no field of the instance.
        /// </summary>
        public String GetDefault()
        {
            return "10";
        }
    }

    public class MyKidsBlockSettings
    {
        public string BlockPageURL;
        public MyKidsBlockSettings()
        {
            BlockPageURL = string.Empty;
        }
    }


    public class MyKidsOverrideSettings
    {
        public eMyKidsOverrideType OverrideType;
        public int OverrideTime;
        public MyKidsOverrideSettings()
        {
            OverrideType = eMyKidsOverrideType.eMyKidsOverrideType_Domain;
            OverrideTime = 30;//Default override time 
        }
    }

    /// <summary>
    /// The three packets are stored as given. Purge and the final writes use null-conditional
    /// calls, but CreateUser's ID and category lookups dereference the user and defaults packets
    /// directly, so a null packet there throws and ends in a logged false.
    /// </summary>
    public class MyKidsManager  
    {
        myKidsUserCollectionPolicyPacket     _userInfoList;
        myKidsRulesCollectionPolicyPacket    _userRules;
        myKidsCategoriesMapPacket            _defaults;

        public MyKidsManager(myKidsUserCollectionPolicyPacket userInfoList, myKidsRulesCollectionPolicyPacket userRules, myKidsCategoriesMapPacket defaults)
        {
            _userInfoList = userInfoList;
            _userRules = userRules;
            _defaults = defaults;
        }
             
        /// <summary>
        /// Clears both collections and resets the defaults map. Any exception is swallowed and
        /// shows up only as a false result.
        /// </summary>
        public bool Purge()
        {
            try 
            {                
                _userInfoList?.Purge();
                _userRules?.Purge();
                _defaults?.Reset();
                return true;
            }
            catch(Exception e)
            {
            }
            return false;
        }
             
        /// <summary>
        /// Returns false for a null info, an ID that is already present, a failed default rule or a
        /// rule ID that cannot be cloned. Any other exception is logged and also yields false.
        /// </summary>
        public bool CreateUser(MyKidsUserInfo info, int userRuleID)
        {
            try
            {
                if (info == null)
                    return false;
                
                if (_userInfoList.GetKidsCollection().ContainsKey(info.UserID))
                    return false;

                // UserID -1 asks for a new ID, one above the current maximum key; for example,
                // keys {1, 4} give 5. Max on an empty collection throws, and that is swallowed,
                // which leaves -1 and so sets the ID to 1.
                if (info.UserID == -1)
                {
                    try
                    {
                        info.UserID = _userInfoList.GetKidsCollection().Keys.Max() + 1;
                    }
                    catch (Exception e) {; }
                    info.UserID = info.UserID == -1 ? 1 : info.UserID;
                }

                if (info.Age == -1)
                    info.Age = info.GetAgeFromCategory();
                
                //Create Default categories
                MyKidsRule newRule = null;
                // userRuleID -1 builds a fresh rule from the category defaults. Any other value
                // copies the rule stored under that key and rebinds the copy to the new user's ID.
                // A missing key makes the indexer throw, which is caught and leads to false.
                if ( userRuleID == -1 )
                {
                    List<URLCategoryGroupItem> categories = _defaults.GetDefaultCategories(info.Category);
                    newRule = CreateDefaultRule(info.UserID, categories );
                    if (newRule == null)
                        return false;
                }
                else
                {
                    try
                    {
                        newRule = _userRules.GetRulesCollection()[userRuleID]?.Clone();
                    }
                    catch(Exception e) {; }
                    if (newRule == null)
                        return false;
                    newRule.UserID = info.UserID;
                }
                
                // The user is written before the rule. The update results are not inspected, so
                // reaching this point returns true.
                _userInfoList?.UpdateKid(info);
                _userRules?.UpdateRule(newRule);

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// The userRuleID argument is stored as the rule's UserID. The category list is stored
        /// twice: serialized to JSON in FilterCategoriesMask, and as a copied list in
        /// CategoriesGroups. The nested initializer fills the SiteFilters object that the
        /// MyKidsRule constructor already created. Returns null if anything throws.
        /// </summary>
        public MyKidsRule CreateDefaultRule(int userRuleID, List<URLCategoryGroupItem> defaults)
        {
            try
            {
                MyKidsRule rule = new MyKidsRule()
                {
                    UserID = userRuleID,
                    SiteFilters = { FilterCategoriesMask = NewtonsoftHelper.SerializesObject(defaults),
                        CategoriesGroups = new List<URLCategoryGroupItem>(defaults), 
                        BlockAllSites = false,
                        FilterType = eMyKidsFilterType.eMyKidsFilterType_Custom
                    }
                };

                return rule;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Error - " + e.Message);
            }
            return null;
        }        


        /// <summary>
        /// Both deletions run before the results are combined, so a failed user deletion does not
        /// stop the rule deletion. The result is true only if both calls return true.
        /// </summary>
        public bool DeleteUser(int userID)
        {
            bool? ret1 = _userInfoList?.DeleteKid(userID);
            bool? ret2 = _userRules?.DeleteRule(userID);
            return (ret1.Value && ret2.Value);
        }
        
        /// <summary>
        /// Rejects null arguments. Otherwise it updates both collections, attempting the rule
        /// update even if the user update fails, and returns true only when both succeed.
        /// </summary>
        public bool UpdateUser(MyKidsUserInfo info, MyKidsRule rule)
        {
            if (info == null || rule == null)
                return false;

            bool? ret1 = _userInfoList?.UpdateKid(info);
            bool? ret2 = _userRules?.UpdateRule(rule);
            return (ret1.Value && ret2.Value);
        }
    }

    public class myKidsReportFilter
    {
        public string SID { get; set; }
        public int TopX { get; set; }
        public int LastDays { get; set; }
        public MyKidsReportType DesiredReport { get; set; }
        public bool ForCloud { get; set; }
    }

    public class MyKidsDashboardReport
    {
        public string Name { get; set; }
        public string SID { get; set; }
        public bool IsDomainAccount { get; set; }
        public int UserID { get; set; }
        public long BlockedSites { get; set; }
        public long AllowedSites { get; set; }
        public string ImageURL { get; set; }         
        public WindowsMemberStatus AccountStatus { get; set; }

        /// <summary>
        /// Compares the SID with the "*" constant, so here the all-profiles row is recognised by
        /// its SID.
        /// </summary>
        public bool IsAllProfilesAccount { get { return SID == MyKidsUserInfo.MYKIDS_ALLUSERS_ID; } }

        /// <summary>
        /// Changes the rows in place and never throws; every exception is logged.
        /// </summary>
        public static void SyncWithWindowsAccounts(List<MyKidsDashboardReport> data)
        {
            try
            {
                if (data != null && data.Count() > 0)
                {
                    List<WindowsMember> windowsLocalAccounts = WindowsAccountsMgr.GetLocalMachineWindowsAccount(false);
                    // If no local accounts come back, local rows keep their previous status
                    // instead of being marked Missing.
                    if (windowsLocalAccounts != null && windowsLocalAccounts.Count() > 0)
                    {
                        foreach (MyKidsDashboardReport item in data.Where(x => !x.IsAllProfilesAccount && !x.IsDomainAccount).ToList())
                        {
                            // SIDs are matched case-insensitively by lowering both sides. An
                            // unmatched local row becomes Missing, and a matched row takes the
                            // account's status and current name.
                            if (!windowsLocalAccounts.Where(x => x.SID.ToLower() == item.SID.ToLower()).Any())
                            {
                                item.AccountStatus = Jalvivik.ObjectModule.WindowsAccounts.WindowsMemberStatus.Missing;
                            }
                            else
                            {
                                var windowsLocalAccount = windowsLocalAccounts.FirstOrDefault(x => x.SID.ToLower() == item.SID.ToLower());
                                if (windowsLocalAccount != null)
                                {
                                    item.AccountStatus = windowsLocalAccount.Status;
                                    item.Name = windowsLocalAccount.Name;
                                }
                            }
                        }
                    }

                    WindowsMember windowsDomainReportAccount = null;
                    // Domain rows are looked up one at a time by SID. A null result marks the row
                    // Missing and leaves its name unchanged.
                    foreach (MyKidsDashboardReport item in data.Where(x => x.IsDomainAccount && !x.IsAllProfilesAccount).ToList())
                    {
                        windowsDomainReportAccount = WindowsDomainAccountsMgr.GetWindowsMemberBySid(item.SID);
                        if (windowsDomainReportAccount == null)
                        {
                            item.AccountStatus = Jalvivik.ObjectModule.WindowsAccounts.WindowsMemberStatus.Missing;
                            continue;
                        }
                        item.Name = windowsDomainReportAccount.Name;
                        item.AccountStatus = windowsDomainReportAccount.Status;
                    }
                }

                // Moves the all-profiles row to index 0: an index of 0 needs no move, and -1 means
                // there is no such row. For example, a row at index 3 is removed and reinserted
                // first, which shifts the old rows 0 to 2 down by one. A null list reaches
                // FindIndex, and the exception it raises is only logged.
                int allProfileIndex = data.FindIndex(x => x.IsAllProfilesAccount);
                if (allProfileIndex > 0)
                {
                    MyKidsDashboardReport allProfileAccount = data[allProfileIndex];
                    data.RemoveAt(allProfileIndex);
                    data.Insert(0, allProfileAccount);
                }


            }
            catch (Exception e)
            {
                Logger.Instance.Error("SyncMyKidsDashBoardWithWindowsAccounts Error - " + e.Message);
            }
        }
    }
}
