/*
 * Reads and maintains the kids web-filtering history, kept in a local database table of per-domain
 * events. SQL templates are held as static strings, and their action and filter placeholders are
 * swapped in by text replacement; the remaining @ names are passed to CommonDAL as string pairs.
 * The dashboard, statistics, top-domain, category and history methods each query that table for
 * one user (or for all users in history) from a time_t cutoff, and shape the rows into report
 * objects. URLCategoryBreakdown also splits comma-joined category groups, ranks them and attaches
 * colors from the category policy files. GetEmailReportData combines the category and domain
 * methods for each kid, while the cleanup and attribute methods change rows in place.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.Reports;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Jalvivik.DAL
{
    /// <summary>
    /// Every member is static and holds no mutable state; each call resolves the database path
    /// again.
    /// </summary>
    public class MyKidsDAL
    {
        static string MYKIDS_SQL_DELETE_ALLEVENTS = $"DELETE FROM [HttpFltHistory]";
        /// <summary>
        /// Rows whose From_time is strictly below the cutoff are removed, so a row starting exactly
        /// at the cutoff is kept.
        /// </summary>
        static string MYKIDS_SQL_DELETE_EVENTS_OLDERTHAN = $"DELETE FROM [HttpFltHistory] WHERE [{MyKidsDBIndex.From_time}]<@from_time";
        static string MYKIDS_DASHBOARD_STATS = $"SELECT SUM({MyKidsDBIndex.Occurrences_Count}) as maxCount \r\n                                                       FROM [HttpFltHistory] \r\n" +
                                               $"\t\t\t\t\t\t\t\t\t\t\t\t       WHERE [{MyKidsDBIndex.SID}]=@sid AND @action_mask AND [{MyKidsDBIndex.From_time}]>=@from_time";

        static string MYKIDS_SQL_TOPDOMAINS = $"SELECT [{MyKidsDBIndex.UserID}], {MyKidsDBIndex.Domain}, SUM({MyKidsDBIndex.Occurrences_Count}) as maxCount\t\r\n                                                        FROM[HttpFltHistory] \r\n" +
                                              $"\t\t\t\t\t\t\t\t\t\t\t\t        WHERE[{MyKidsDBIndex.SID}]=@sid AND @action_mask AND [{MyKidsDBIndex.From_time}]>=@from_time \r\n                                                        GROUP BY {MyKidsDBIndex.Domain} \t\t\t\t\t\t\t\t\t\t\t\t              \r\n                                                        ORDER BY maxCount DESC \r\n" +
                                              $"\t\t\t\t\t\t\t\t\t\t\t\t        LIMIT @limit_count";

        static string MYKIDS_SQL_DOMAINS_HISTORY = $"SELECT *\t\r\n                                                            FROM [HttpFltHistory] \r\n" +
                                                   $"\t\t\t\t\t\t\t\t\t\t\t\t            WHERE [{MyKidsDBIndex.SID}] @sid_sytax AND @action_mask AND [{MyKidsDBIndex.From_time}]>=@from_time AND {MyKidsDBIndex.Attribute} like '@attributeLike'\r\n                                                            ORDER BY {MyKidsDBIndex.To_time} DESC \r\n" +
                                                   $"\t\t\t\t\t\t\t\t\t\t\t\t            LIMIT @limit_count";

        /// <summary>
        /// Sums counts per stored CategoryGroups value, which may itself be a comma-joined list of
        /// groups; URLCategoryBreakdown splits these and regroups them.
        /// </summary>
        static string MYKIDS_SQL_TOP_CATEGORY_BY = $"SELECT [{MyKidsDBIndex.CategoryGroups}], SUM({MyKidsDBIndex.Occurrences_Count}) as maxCount \r\n                                                            FROM [HttpFltHistory] \r\n" +
                                                   $"                                                            WHERE [{MyKidsDBIndex.SID}]=@sid AND @action_mask AND[{MyKidsDBIndex.From_time}]>=@from_time\r\n" +
                                                   $"                                                            GROUP BY {MyKidsDBIndex.CategoryGroups}";

        /// <summary>
        /// DomainsByCount runs this once with the allowed mask and once with the denied mask.
        /// </summary>
        static string MYKIDS_SQL_DOMAINS_STATISTICS = $"SELECT SUM({MyKidsDBIndex.Occurrences_Count}) as maxCount\t\r\n                                                              FROM [HttpFltHistory] \r\n" +
                                                      $"                                                              WHERE [{MyKidsDBIndex.SID}]=@sid AND @action_mask AND[{MyKidsDBIndex.From_time}]>=@from_time";
        static string MYKIDS_IMPORT_EVENTS = $"SELECT *\r\n                                                        FROM [HttpFltHistory] \r\n" +
                                             $"\t\t\t\t\t\t\t\t\t\t\t\t        WHERE [{MyKidsDBIndex.From_time}]>=@from_time AND @action_mask AND {MyKidsDBIndex.Attribute} = 0\r\n                                                        ORDER BY {MyKidsDBIndex.To_time} ASC \r\n" +
                                             $"\t\t\t\t\t\t\t\t\t\t\t\t        LIMIT @limit_count";
        static string MYKIDS_SQL_UPDATE_ATTR = $"UPDATE [HttpFltHistory] SET {MyKidsDBIndex.Attribute}=@Attributes WHERE @id_list";

        static String GetDataBaseFilePath()
        {
            // Default database location, relative to the MyKids plugin folder; methods with an
            // optional database path fall back to it when given null or empty.
            return Path.Combine(Directories.GetMyKidsPluginFolder(), @"Databases\MyKids.db");
        }

        static String GetMalwarePluginMyKidsDataBaseFilePath()
        {
            // Same relative database file name, resolved under the malware plugin folder instead.
            return Path.Combine(Directories.GetMalwarePluginFolder(), @"Databases\MyKids.db");
        }

        #region << Private Methods >>

        static private List<DomainByCount> _topDomains(string sid, int topX, int fromTime, int action)
        {
            var ret = new List<DomainByCount>();
            try
            {
                List<Int32> types = new List<int>() { 1, 2, 4 };
                string masksql = CommonDAL.MaskToSQLOR("[Action]", action, types);
                //
                var param = new List<KeyValuePair<string, string>>();
                param.Add(new KeyValuePair<string, string>("@sid", sid));
                param.Add(new KeyValuePair<string, string>("@limit_count", topX.ToString()));
                param.Add(new KeyValuePair<string, string>("@from_time", fromTime.ToString()));
                string query = MYKIDS_SQL_TOPDOMAINS.Replace("@action_mask", masksql);
                var dataTable = CommonDAL.GetDataBaseTable(GetDataBaseFilePath(), query, param);
                // A null table yields an empty list without logging anything.
                if (dataTable == null)
                {
                    return ret;
                }

                foreach (DataRow row in dataTable.Rows)
                {
                    // Column 0 is UserID, 1 is the domain and 2 is the summed count. A DBNull in
                    // any of them makes the conversion throw, which ends the loop in the catch
                    // with the rows gathered so far.
                    ret.Add(new DomainByCount(sid, Convert.ToInt32(row[0]), row[1].ToString(), Convert.ToInt64(row[2])));
                }

            }
            catch (Exception ex) { Logger.Instance.Error("Error - " + ex.Message); }
            return ret;
        }

        #endregion
        
        #region <<   Public Methods   >>

        public static bool CleanKidsLogs()
        {
            // Reports success whenever ExecuteNonQueryWithParams returns any count, including zero
            // rows deleted; only a null result counts as failure.
            return CommonDAL.ExecuteNonQueryWithParams(GetDataBaseFilePath(), MYKIDS_SQL_DELETE_ALLEVENTS, null).HasValue;
        }

        public static bool CleanKidsLogsOlderThan(int days)
        {
            try
            {
                // Example: days = 30 gives the time_t of this moment 30 days ago. A negative value
                // moves the cutoff into the future.
                int fromTime = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-days));
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@from_time", fromTime.ToString()));
                //
                return CommonDAL.ExecuteNonQueryWithParams(GetDataBaseFilePath(), MYKIDS_SQL_DELETE_EVENTS_OLDERTHAN, parameters).HasValue;
            }
            catch (Exception ex) { Logger.Instance.Error("CleanKidsLogsOlderThan Error - " + ex.Message); }
            // Reached only when building the cutoff or running the delete threw.
            return false;
        }

        /// <summary>
        /// Builds one report per user, in input order. GetOverviewReport catches its own errors, so
        /// a failing user still adds a report with default values.
        /// </summary>
        public static List<MyKidsDashboardReport> GetOverviewReports(List<MyKidsUserInfo> usersInfo, int lastDays)
        {
            List<MyKidsDashboardReport> reports = new List<MyKidsDashboardReport>();
            foreach (MyKidsUserInfo u in usersInfo)
            {
                reports.Add(GetOverviewReport(u, lastDays));
            }
            return reports;
        }

        public static MyKidsDashboardReport GetOverviewReport(MyKidsUserInfo userInfo, int lastDays)
        {
            MyKidsDashboardReport report = new MyKidsDashboardReport();

            try
            {
                int action = 0;
                string masksql = String.Empty;
                string queryStats = MYKIDS_DASHBOARD_STATS;
                // Cutoff as a time_t lastDays before now; both sums below use it.
                int fromTime = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastDays));
                //Allowed
                List<Int32> types = new List<int>() { 1, 2 };
                // 3 is 1|2, the two bits listed in types, so this sum covers both kinds of allowed
                // action.
                action = 3;
                queryStats = MYKIDS_DASHBOARD_STATS;
                masksql = CommonDAL.MaskToSQLOR("[Action]", action, types);
                queryStats = queryStats.Replace("@action_mask", masksql);
                //
                var param = new List<KeyValuePair<string, string>>();
                // The blocked query below reuses this same parameter list, since only the mask
                // differs between the two.
                param.Add(new KeyValuePair<string, string>("@sid", userInfo.WindowsUsername));
                param.Add(new KeyValuePair<string, string>("@from_time", fromTime.ToString()));
                // "0" is passed as the default result, and Convert.ToInt64 later turns the result
                // into the count.
                var queryResult = CommonDAL.ExecuteScalar(GetDataBaseFilePath(), queryStats, param, "0");
                //Blocked
                action = 4;
                // Reset to the untouched template: the previous text no longer contains
                // @action_mask, so reusing it would keep the allowed mask.
                queryStats = MYKIDS_DASHBOARD_STATS;
                types.Clear();
                types = new List<int>() { 4 };
                masksql = CommonDAL.MaskToSQLOR("[Action]", action, types);
                queryStats = queryStats.Replace("@action_mask", masksql);
                //
                var queryResult2 = CommonDAL.ExecuteScalar(GetDataBaseFilePath(), queryStats, param, "0");
                //
                report.UserID = userInfo.UserID;
                // The identity fields are copied only after both queries succeed, so if either
                // query throws, the report keeps its defaults for the identity fields as well as
                // the counts.
                report.SID = userInfo.WindowsUsername;
                report.Name = userInfo.Name;
                report.IsDomainAccount = userInfo.IsDomainAccount;
                report.ImageURL = userInfo.UserImage;
                //
                report.AllowedSites = Convert.ToInt64(queryResult);
                // If this conversion throws, AllowedSites is already set but BlockedSites keeps
                // its default.
                report.BlockedSites = Convert.ToInt64(queryResult2);

            }
            catch (Exception ex) { Logger.Instance.Error("Error - " + ex.Message); }
            return report;
        }

        /// <summary>
        /// DomainsByCount - returns the statistics numbers for a query
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="fromTime"></param>
        /// <returns></returns>
        public static MyKidsUserDomainStatistics DomainsByCount(string sid, Int32 fromTime)
        {
            MyKidsUserDomainStatistics ret = new MyKidsUserDomainStatistics();
            try 
            {
                List<Int32> types = new List<int>();
                string masksql = String.Empty;
                //
                var param = new List<KeyValuePair<string, string>>();
                param.Add(new KeyValuePair<string, string>("@sid", sid));
                param.Add(new KeyValuePair<string, string>("@from_time", fromTime.ToString()));
                string query = String.Empty;
                // Two passes over the same template: pass 0 sums action bit 2 into TotalAllowed,
                // and pass 1 sums bit 4 into TotalDenied. types is cleared between the passes so
                // each mask sees only its own bit.
                for (int i = 0; i < 2; i++)
                {
                    if (i == 0)//Allow first  
                    {
                        types.Add(2);
                        masksql = CommonDAL.MaskToSQLOR("[Action]", 2, types);
                        query = MYKIDS_SQL_DOMAINS_STATISTICS.Replace("@action_mask", masksql);
                    }
                    else //Then work the Denied 
                    {
                        types.Clear();
                        types.Add(4);
                        masksql = CommonDAL.MaskToSQLOR("[Action]", 4, types);
                        query = MYKIDS_SQL_DOMAINS_STATISTICS.Replace("@action_mask", masksql);
                    }
                    //
                    DataTable dt = CommonDAL.GetDataBaseTable(GetDataBaseFilePath(), query, param);
                    // A null table on either pass returns at once, without computing Total or the
                    // percentages. A failure on the denied pass therefore leaves only TotalAllowed
                    // filled in.
                    if (dt == null)
                    {
                        Logger.Instance.Error("DomainsByCount - Empty data table for query: " + query);
                        return ret;
                    }
                    if (i == 0)
                    {
                        // An empty result with no row, or a DBNull sum, throws here and is
                        // recorded as 0.
                        try { ret.TotalAllowed = Convert.ToInt64(dt.Rows[0][0]); }
                        catch { ret.TotalAllowed = 0; }
                    }
                    else
                    {
                        try { ret.TotalDenied = Convert.ToInt64(dt.Rows[0][0]); }
                        catch { ret.TotalDenied = 0; }
                    }
                }
                // Example: 30 allowed and 10 denied give Total 40, AllowedPercentage 75 and
                // BlockedPercentage 25.
                ret.Total = ret.TotalAllowed + ret.TotalDenied;//here we have the total
                //
                try { ret.AllowedPercentage = (Int32)(ret.TotalAllowed * 100 / ret.Total); }
                catch {ret.AllowedPercentage = 0; }
                // Integer division truncates, so 1 allowed of 3 gives 33 and 66, which do not add
                // up to 100. With Total 0 the division throws DivideByZeroException and the catch
                // sets 0.
                try { ret.BlockedPercentage = (Int32)(ret.TotalDenied * 100 / ret.Total); }
                catch {ret.BlockedPercentage = 0; }
                //
                return ret;                
            }
            catch(Exception ex) { Logger.Instance.Error("DomainsByCount Error - " + ex.Message); }
            return ret;
        }

        /// <summary>
        /// A non-empty dbPath replaces the default database. The action value and the type bits 2
        /// and 4 form the action mask, so the 6 passed by GetEmailReportData covers both bits.
        /// </summary>
        public static OverAllURLCategoryBreakDown URLCategoryBreakdown(string sid, int topX, int fromTime, int action, string dbPath="")
        {
            OverAllURLCategoryBreakDown ret = new OverAllURLCategoryBreakDown();
            // processDic1 holds the raw SQL group strings with their counts; processDic2 holds the
            // count for each single group after splitting.
            Dictionary<string, Int64> processDic1 = new Dictionary<string, Int64>();
            Dictionary<string, Int64> processDic2 = new Dictionary<string, Int64>();

            try
            {
                if (ret == null)
                {
                    ret = new OverAllURLCategoryBreakDown();
                }
                List<Int32> types = new List<int>() { 2, 4 };
                string masksql = CommonDAL.MaskToSQLOR("[Action]", action, types);
                
                var param = new List<KeyValuePair<string, string>>();
                param.Add(new KeyValuePair<string, string>("@sid", sid));
                param.Add(new KeyValuePair<string, string>("@from_time", fromTime.ToString()));
                //
                string query = MYKIDS_SQL_TOP_CATEGORY_BY.Replace("@action_mask", masksql);
                var dataTable = CommonDAL.GetDataBaseTable(string.IsNullOrEmpty(dbPath) ? GetDataBaseFilePath() : dbPath, query, param);
                if (dataTable == null)
                {
                    return ret;
                }
                foreach (DataRow row in dataTable.Rows)
                {
                    // This running total from the raw rows is replaced after splitting, so only
                    // the per-group total affects the percentages.
                    try { ret.TotalScanned = ret.TotalScanned + Convert.ToInt64(row[1]); }
                    catch(Exception) { }
                    // Keys are the grouped CategoryGroups text, so each appears once. A count that
                    // cannot be converted throws here and skips the remaining steps into the
                    // catch.
                    processDic1.Add(row[0].ToString(), Convert.ToInt64(row[1]));
                }
                //
                //we need to group categories and click count
                //category groups are split into ","
                String GroupCategory = String.Empty;
                foreach(var kv in processDic1)
                {
                    // Example: rows "Games, Social" = 5 and "Games" = 3 split into Games 8 and
                    // Social 5. Whitespace around each part is trimmed before it is used as a key.
                    var groupsSplit= kv.Key.Split(',').ToList();
                    groupsSplit.ForEach(x =>
                    {
                        GroupCategory = x.TrimStart().TrimEnd();
                        if (processDic2.ContainsKey(GroupCategory))
                        {
                            processDic2[GroupCategory] = processDic2[GroupCategory] + kv.Value;
                        }
                        else
                        {
                            processDic2.Add(GroupCategory, kv.Value);
                        }
                    });
                }
                //order processDic2
                var ordered = processDic2.OrderByDescending(x => x.Value);
                // TotalScanned is rebuilt over the split groups. Values ranked within topX and
                // every group past topX are all added, so the total used for the percentages
                // below is never smaller than the sum of the listed groups. The zero check below
                // guards the case where there are no counts.
                ret.TotalScanned = 0;
                //recompute TotalScanned
                foreach(var kp in ordered)
                { 
                    ret.TotalScanned += kp.Value;
                }
                //
                URLCategoryBreakDown single = null;
                // Takes groups in descending count until topX entries exist, so a topX of 0 or
                // less yields an empty list. Example: Games 8 and Social 5 give TotalScanned 13, a
                // Games Percent of 61 by integer division, and an fPercent of about 61.54.
                foreach(var kp in ordered)
                {
                    if(ret.breakdownList.Count>= topX)
                    {
                        break;
                    }
                    single = new URLCategoryBreakDown();
                    single.GroupCategory = string.Copy(kp.Key);
                    single.Count = kp.Value;
                    single.Percent = (Int32)((ret.TotalScanned == 0) ? 0 : (single.Count * 100 / ret.TotalScanned));
                    single.fPercent = (float)((ret.TotalScanned == 0) ? 0 : (single.Count * 100.0f / ret.TotalScanned));
                    ret.breakdownList.Add(single);
                }
            }
            catch(Exception ex) { Logger.Instance.Error("GeURLCategoryBreakdown Error - " + ex.Message); }
            finally
            {
                // The dictionaries are emptied whether or not an error occurred. ret is still
                // returned after a logged exception, with whatever entries it already had.
                processDic1.Clear();
                processDic2.Clear();
            }

            //find the coresponding colors for each category:

            if (ret.breakdownList.Count > 0)
            {
                // Colors are looked up only when there is something to color. These file reads and
                // imports are outside the try, so their exceptions reach the caller instead of
                // being logged here.
                var strCats= File.ReadAllText(ObjectModule.SMB.Policies.UrlCategoriesPolicy.WebFltFilePath(eMyKidsUserCategory.MYKIDS_OVERALL), System.Text.Encoding.UTF8);
                var strMalware = File.ReadAllText(ObjectModule.SMB.Policies.UrlCategoriesPolicy.MalwareFilePath, System.Text.Encoding.UTF8);
                var strAds = File.ReadAllText(ObjectModule.SMB.Policies.UrlCategoriesPolicy.ADsFilePath, System.Text.Encoding.UTF8);
                //
                var CatsList= ObjectModule.SMB.Policies.UrlCategoriesPolicy.Import(strCats);
                var malwareList = ObjectModule.SMB.Policies.UrlCategoriesPolicy.Import(strMalware);
                var adsList = ObjectModule.SMB.Policies.UrlCategoriesPolicy.Import(strAds);
                //
                var csvContents = CatsList.Concat(malwareList).Concat(adsList).ToList();
                //walk breakdownList
                foreach (URLCategoryBreakDown item in ret.breakdownList)
                {
                    try
                    {
                        // The first entry with an exactly equal name wins, searched in the order
                        // overall categories, then malware, then ads; for shared names the
                        // categories file takes precedence.
                        item.Color = csvContents.Where(x => { return x.name == item.GroupCategory; }).Select(x => { return x.color; }).FirstOrDefault();

                    }
                    catch { }
                    //
                    if (String.IsNullOrEmpty(item.Color))
                    {
                        // If the color is empty and the group matches the localized uncategorized
                        // label, it gets the fixed no-category color. Any other uncolored group
                        // logs a warning and gets its color from Colors.GetColorForCat, which is
                        // passed the empty color and a fallback value.
                        if (item.GroupCategory == ResourceMgr.Instance.GetStringValue("JID_eSiteCategory_UNCATEGORIZED", ""))
                        {
                            item.Color = ObjectModule.BrightCloud.BrightCloud.Colors.NOCATEGORY;
                        }
                        else
                        {
                            Logger.Instance.Warn("GeURLCategoryBreakdown - Color missing for " + item.GroupCategory + " group...", true);
                            item.Color = Colors.GetColorForCat(item.GroupCategory, item.Color, "#e9972b");
                        }
                    }
                }

            }
            return ret;
        }

        public static List<DomainByCount> TopAllowedDomains(string sid, int topX, int fromTime)
        {
            // 3 is the bit pair 1|2 among _topDomains' candidate bits.
            return _topDomains(sid, topX, fromTime, 3);
        }

        public static List<DomainByCount> TopDeniedDomains(string sid, int topX, int fromTime)
        {
            // 4 selects only bit 4.
            return _topDomains(sid, topX, fromTime, 4);
        }



        /// <summary>
        /// sid "*" matches every SID and attribute "*" matches any attribute; any other value
        /// filters on that exact value. The attribute is still compared with LIKE, so % or _ inside
        /// it act as wildcards.
        /// </summary>
        public static List<HistoryItem> GetHistoryRecords(string sid, int topX, int fromTime, int action, string attrbiute)
        {
            var ret = new List<HistoryItem>();
            try
            {
                List<Int32> types = new List<int>() { 1, 2, 4 };
                string masksql = CommonDAL.MaskToSQLOR("[Action]", action, types);
                //
                var param = new List<KeyValuePair<string, string>>();
                param.Add(new KeyValuePair<string, string>("@limit_count", topX.ToString()));
                param.Add(new KeyValuePair<string, string>("@from_time", fromTime.ToString()));
                //
                string query = MYKIDS_SQL_DOMAINS_HISTORY.Replace("@action_mask", masksql);
                // With "*" the SID condition becomes LIKE '%' and no @sid parameter is added; a
                // null sid is sent as an empty string.
                query = query.Replace("@sid_sytax", (sid == "*") ? "like '%'" : "=@sid");
                if (sid != "*")
                {
                    param.Add(new KeyValuePair<string, string>("@sid", sid ?? ""));
                }
                // Dropping the quotes turns the literal text '@attributeLike' into a placeholder
                // that can take the parameter added next.
                query = query.Replace("'@attributeLike'", "@attributeLike");
                param.Add(new KeyValuePair<string, string>("@attributeLike", (attrbiute == "*") ? "%" : (attrbiute ?? "")));
                //
                var dataTable = CommonDAL.GetDataBaseTable(GetDataBaseFilePath(), query, param);
                if (dataTable == null)
                {
                    return ret;
                }

                foreach (DataRow row in dataTable.Rows)
                {
                    var single = new HistoryItem();
                    // SELECT * columns are read by ordinal through MyKidsDBIndex values, so the
                    // enum order must match the table's column order.
                    single.ID = row[Convert.ToInt32(MyKidsDBIndex.ID)].ToString();
                    single.From_time = row[Convert.ToInt32(MyKidsDBIndex.From_time)].ToString();
                    single.To_time = row[Convert.ToInt32(MyKidsDBIndex.To_time)].ToString();
                    single.UserId = row[Convert.ToInt32(MyKidsDBIndex.UserID)].ToString();
                    single.SID = row[Convert.ToInt32(MyKidsDBIndex.SID)].ToString();
                    single.UserName = row[Convert.ToInt32(MyKidsDBIndex.UserName)].ToString();
                    single.WindowsAccount = row[Convert.ToInt32(MyKidsDBIndex.WindowsAccount)].ToString();
                    single.IsDomainAccount = row[Convert.ToInt32(MyKidsDBIndex.IsDomainAccount)].ToString();
                    single.Protocol = row[Convert.ToInt32(MyKidsDBIndex.Protocol)].ToString();
                    single.Domain = row[Convert.ToInt32(MyKidsDBIndex.Domain)].ToString();
                    single.Occurrences_Count = row[Convert.ToInt32(MyKidsDBIndex.Occurrences_Count)].ToString();
                    single.GroupCategory = row[Convert.ToInt32(MyKidsDBIndex.CategoryGroups)].ToString();
                    single.MatchedCategories = row[Convert.ToInt32(MyKidsDBIndex.Categories)].ToString();
                    single.Action = row[Convert.ToInt32(MyKidsDBIndex.Action)].ToString();
                    single.Reason = row[Convert.ToInt32(MyKidsDBIndex.Reason)].ToString();
                    single.Attribute = row[Convert.ToInt32(MyKidsDBIndex.Attribute)].ToString();
                    single.ProcessName= row[Convert.ToInt32(MyKidsDBIndex.ProcessName)].ToString();
                    // Every column is first copied as text. To_time, Reason and Action are
                    // converted back to numbers below, and a value that fails Convert.ToInt32 ends
                    // the loop in the catch with the records gathered so far.
                    single.IsBrowser = row[Convert.ToInt32(MyKidsDBIndex.IsBrowser)].ToString();
                    //handling To_time to convert to yesterday, 1 day or so on ago.
                    Reporter.GetTimeAgoDescription(CommonHelper.TimeTToDateTime(Convert.ToInt32(single.To_time), false), out single.TimeDescription, out single.TimeDecimal);
                    //work out allowed
                    single.Allowed = !myKidsDescriptors.IsBlocked(Convert.ToInt32(single.Reason));
                    single.Action = myKidsDescriptors.BlockToDescription(Convert.ToInt32(single.Action));
                    single.Reason = myKidsDescriptors.ReasonMaskToDescription(Convert.ToInt32(single.Reason));
                    //
                    ret.Add(single);
                }

            }
            catch (Exception ex) { Logger.Instance.Error("GetHistoryRecords- Error - " + ex.Message); }
            return ret;
        }

        public static bool UpdateAttributeValue(List<string> ids, int attribute, string databasePath = null)
        {
            try
            {
                List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("@Attributes", attribute.ToString()));
                var id_list = String.Empty;
                int idIndex = 0;
                foreach (var id in ids)
                {
                    if (!String.IsNullOrEmpty(id_list))
                    {
                        id_list += " OR ";
                    }
                    string idParam = "@id" + idIndex++;
                    id_list = id_list + "[ID] = " + idParam;
                    parameters.Add(new KeyValuePair<string, string>(idParam, id));
                }
                id_list = "(" + id_list + ")";
                //
                string query = MYKIDS_SQL_UPDATE_ATTR.Replace(" @id_list", id_list);
                // A null or empty databasePath falls back to the default database.
                Int32? res = CommonDAL.ExecuteNonQueryWithParams(string.IsNullOrEmpty(databasePath) ? GetDataBaseFilePath() : databasePath, query, parameters);
                if(!res.HasValue || res.Value ==0)
                {
                    Logger.Instance.Error(String.Format("MyKidsDAL UpdateAttributeValue - Failed updating {0} records with attribute:{1}", ids.Count, attribute));
                    return false;
                }
                return true;
            }
            catch (Exception ex) { Logger.Instance.Error("MyKidsDAL UpdateAttributeValue Error - " + ex.Message); }
            return false;
        }

        //GetEmailReportData - builds a list of EmailReportData for each user. this data will be used by the htmlReporterGenerator class 
        public static List<EmailReportData> GetEmailReportData(myKidsUserCollectionPolicyPacket usersCollection, int topX, int lastdays)
        {
            List<EmailReportData> ret = new List<EmailReportData>();
            try
            {
                // One cutoff is shared by all kids, so every section of every report covers the
                // same window.
                int fromTime = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastdays));
                foreach (var u in usersCollection.GetKidsCollection())
                {
                    // Each kid triggers three separate lookups: a category breakdown with action 6
                    // (bits 2|4), plus the top allowed and top denied domains, each capped at
                    // topX. An exception from any kid, including the color-file reads in
                    // URLCategoryBreakdown, stops the loop and returns the kids already added.
                    ret.Add(new EmailReportData
                    {
                        Name = u.Value.Name,                        
                        catBreakDown = URLCategoryBreakdown(u.Value.WindowsUsername, topX, fromTime, 6),
                        allowedDomains = TopAllowedDomains(u.Value.WindowsUsername, topX, fromTime),
                        deniedDomains = TopDeniedDomains(u.Value.WindowsUsername, topX, fromTime)
                    });
                }
            }
            catch (Exception ex) { Logger.Instance.Error("myKidsReportsGenerator GetEmailReportData error:" + ex.Message); }
            return ret;
        }

        #endregion
    }
}
