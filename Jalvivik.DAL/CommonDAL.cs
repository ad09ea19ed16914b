using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using AppsMgr = Jalvivik.ObjectModule.AppsMgr;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Packets.AVPackets;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ObjectModule.Packets;

namespace Jalvivik.DAL
{
    /// <summary>
    /// Static helpers over the suite's local SQLite event databases. Each call opens its own
    /// SQLiteDatabase on the given path, so no connection is shared between calls.
    /// </summary>
    public class CommonDAL
    {
        #region Member variables
        private static string SQL_GETVARIABLE = "SELECT [Value] FROM [Variables] WHERE [Key]=@key";

        /// <summary>
        /// Running totals for one app-blocking channel while the history report is built. The first
        /// packet on a channel becomes the visible row, and later packets only update these totals.
        /// </summary>
        class ATCItem
        {
            /// <summary>
            /// Number of app-blocking packets seen on the channel, including the first one.
            /// </summary>
            public int count;
            /// <summary>
            /// True once any packet on the channel carries the UserAppliedActions attribute. It is
            /// OR-ed in and never reset to false.
            /// </summary>
            public bool userChnagedAction;
            /// <summary>
            /// Action from the most recent packet on the channel, so the order of the input list
            /// decides which value wins.
            /// </summary>
            public AVUtils.ObjectActionFlags objectAction;
        }
        #endregion

        #region Public functions
        public static string AntiVirusDataBaseFilePath
        {
            get
            {
                // Each path below is fixed relative to a folder from Directories. None of these
                // getters checks that the file exists; the readers check before they open it.
                return Path.Combine(Directories.GetAntiVirusFolder(), "Databases\\AmReports.db");
            }
        }
        public static string MalwarePluginDataBaseFilePath
        {
            get
            {
                return Path.Combine(Directories.GetMalwarePluginFolder(), "Databases\\MalwarePlg.db");
            }
        }
        public static string MalwarePluginMyKidsDataBaseFilePath
        {
            get
            {
                return Path.Combine(Directories.GetMalwarePluginFolder(), "Databases\\MyKids.db");
            }
        }

        /// <summary>
        /// ProductDataBaseFilePath, VPNDataBaseFilePath, TuneupDataBaseFilePath and
        /// BackupDataBaseFilePath all end in JalvivikEvents.db. They sit in different folders, so
        /// they are separate files that share nothing.
        /// </summary>
        public static string ProductDataBaseFilePath
        {
            get
            {
                return Path.Combine(
                    Directories.GetSuiteInstallFolder(),
                    "Databases\\JalvivikEvents.db");
            }
        }
        /// <summary>
        /// Unlike the other paths, the Tuneup and Backup files sit directly in their folder and not
        /// under a Databases subfolder.
        /// </summary>
        public static string TuneupDataBaseFilePath
        {
            get
            {
                return Path.Combine(
                    Directories.GetTuneupDatabaseFolder(),
                    "JalvivikEvents.db");
            }
        }
        public static string BackupDataBaseFilePath
        {
            get
            {
                return Path.Combine(
                    Directories.GetBackupDatabaseFolder(),
                    "JalvivikEvents.db");
            }
        }
        public static string VPNDataBaseFilePath
        {
            get
            {
                return Path.Combine(
                    Directories.GetVPNFolder(),
                    "Databases\\JalvivikEvents.db");
            }
        }
        /// <summary>
        /// Scam check results (ScamDAL): its own file beside the suite's JalvivikEvents.db, with
        /// the same Events table, so the scam reports see no other events.
        /// </summary>
        public static string ScamDataBaseFilePath
        {
            get
            {
                return Path.Combine(
                    Directories.GetSuiteInstallFolder(),
                    "Databases\\ScamEvents.db");
            }
        }

        /// <summary>
        /// A process-wide flag that is only stored here. It is static and has no locking, so every
        /// caller sees the same value.
        /// </summary>
        static bool _rebootInProgress = false;
        public static bool RebootInProgress
        {
            set
            {
                _rebootInProgress = value;
            }
            get { return _rebootInProgress; }
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a single-quoted SQL literal. A null
        /// source throws from Replace.
        /// </summary>
        public static string MakeSqlSafe(string source)
        {
            return source.Replace("'", "''");
        }

        /// <summary>
        /// gets the variable value in dataBase
        /// </summary>
        /// <param name="dbPath">specifies database to use</param>
        /// <param name="keyName">parameter whose value to read from the database</param>
        /// <param name="value">value read from the database</param>
        /// <returns>returns true if value is read successfully from the database</returns>
        public static bool GetVariable(string dbPath, string keyName, out string value)
        {
            // value is empty on every failure path, so callers that ignore the return still get a
            // non-null string.
            value = string.Empty;
            try
            {
                // A missing file is created with its schema. One that cannot be created is logged and
                // returns false without an exception, so it is not treated as a crash.
                if (!SQLiteDatabase.CreateIfMissing(dbPath))
                {
                    Logger.Instance.Error("DB is missing: " + dbPath);
                    return false;
                }

                // CreateIfMissing has already run by this point. An empty key can therefore create
                // a missing file before it returns false, and it logs nothing.
                if (string.IsNullOrEmpty(keyName))
                {
                    return false;
                }
                // The key is bound as @key rather than concatenated into the SQL text.
                SQLiteDatabase db = new SQLiteDatabase(dbPath);
                string sqlQuery = SQL_GETVARIABLE;
                List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("@key", keyName)
                };
                // If no row matches the key, Rows[0] throws. The catch below then turns that into
                // false, so an unknown key and a read error look the same to the caller.
                DataTable dt = db.GetDataTable(sqlQuery, args);
                // sqlite column name is case insensitive
                value = dt.Rows[0]["Value"] as string;
                // A row whose Value is NULL or not a string leaves value null, but the method
                // still returns true.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetVariable Exception - " + keyName, ex);
                return false;
            }
        }

        /// <summary>
        /// writing variables to the database is disabled
        /// </summary>
        /// <param name="dbPath">specifies database to use</param>
        /// <param name="keyName">parameter whose value to set in the database</param>
        /// <param name="value">value of the key in databse</param>
        /// <returns>always returns false</returns>

        public static bool SetVariable(string dbPath, string keyName, string value)
        {
            // This method only logs and returns false; nothing is written to the database.
            Logger.Instance.Fatal("SetVariable [PSMQ] - This code is not SQL injection safe", true);
            return false;
        }

        /// <summary>
        /// returns the data table 
        /// </summary>
        /// <param name="dbPath">specifies the database to use</param>
        /// <param name="query">query whose result is required</param>
        /// <param name="kvArgs">specifies the list of parameter to be used in the query</param>
        /// <returns>returns the datatable object whose data has been read from the database</returns>
        public static DataTable GetDataBaseTable(string dbPath, string query, List<KeyValuePair<string, string>> kvArgs)
        {
            DataTable targetTable = null;
            try
            {
                // An empty query or a null path is thrown and caught straight away, so the caller
                // gets null and a log entry rather than an exception.
                if (string.IsNullOrEmpty(query) || null == dbPath)
                {
                    throw new ArgumentException("Input is null");
                }
                if (!SQLiteDatabase.CreateIfMissing(dbPath))
                {
                    Logger.Instance.Error("GetDataBaseTable - DB is missing: " + dbPath);
                    // A missing file that cannot be created returns null, like every other failure. A null
                    // result therefore does not tell the caller why it failed.
                    return null;
                }

                SQLiteDatabase db = new SQLiteDatabase(dbPath);
                // kvArgs is passed to the wrapper unchanged. This method never builds or checks
                // the parameter list itself.
                targetTable = db.GetDataTable(query, kvArgs);

                if (null == targetTable)
                {
                    // Thrown so that a null table from the wrapper is logged. targetTable is still
                    // null when it is returned.
                    throw new Exception("db.GetDataTable returned null");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetDataBaseTable Error - " + ex.Message);
            }

            return targetTable;
        }

        /// <summary>
        /// get data base tables the packet formed in the form of json format
        /// </summary>
        /// <param name="data"> list string which contains the packet in json format</param>
        /// <param name="dbPath">specifies the database to use </param>
        /// <param name="queries">specifies the query whose result is required</param>
        /// <param name="kvArgs"> specifies the list of parameter to be used in the query </param>
        /// <param name="jsonTextRowNumber">specifies the column for a table to be read </param>
        /// <returns>returns the data of list sting which comtains packet in json format</returns>
        public static List<string> GetDataBaseTables(List<string> data, string dbPath, List<string> queries, List<KeyValuePair<string, string>> kvArgs, int jsonTextRowNumber)
        {
            // Rows are appended to the caller's list, which is also returned. After a failure
            // partway through, the list keeps the rows already added from earlier queries.
            try
            {
                if (null == data || null == queries || null == dbPath)
                {
                    throw new ArgumentException("Input is null");
                }
                if (!SQLiteDatabase.CreateIfMissing(dbPath))
                {
                    Logger.Instance.Error("GetDataBaseTables - DB is missing: " + dbPath);
                    // A missing file that cannot be created returns the list unchanged, with no exception.
                    return data;
                }

                SQLiteDatabase db = new SQLiteDatabase(dbPath);

                string jsonPacket = string.Empty;
                // The same kvArgs are bound to every query, so every query in the list must accept
                // the same parameter names.
                foreach (string query in queries)
                {
                    // A null table from any query stops all the remaining queries.
                    DataTable dt = db.GetDataTable(query, kvArgs);
                    if (null == dt)
                    {
                        throw new Exception("db.GetDataTable returned null");
                    }
                    foreach (DataRow row in dt.Rows)
                    {
                        // The value is reset for each row so that a failed column read skips that
                        // row instead of reusing the JSON from the previous row.
                        jsonPacket = string.Empty;
                        try
                        {
                            // jsonTextRowNumber is a column index within the row, not a row
                            // number. An index out of range is swallowed and the row is skipped.
                            jsonPacket = row[jsonTextRowNumber].ToString();
                        }
                        catch (Exception)
                        {
                            //  should not land here, if sql query is proper
                        }
                        // Rows whose JSON column is empty or NULL add nothing.
                        if (!string.IsNullOrEmpty(jsonPacket))
                        {
                            // Each packet is parsed and serialised again, so the list holds
                            // GenericPacket's own JSON form rather than the raw stored text.
                            data.Add(new GenericPacket(jsonPacket).ToJson());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetDataBaseTables Error - " + ex.Message);
            }

            return data;
        }

        /// <summary>
        /// This works like the GetDataBaseTables overload that takes a data list, but it runs every
        /// query with no parameters. Rows are appended to the caller's list, and that same list is
        /// returned even after a failure.
        /// </summary>
        public static List<string> GetHistoryEvents(List<string> data, string dbPath, List<string> queries, int jsonTextRowNumber)
        {
            try
            {
                if (null == data || null == queries || null == dbPath)
                {
                    throw new ArgumentException("Input is null");
                }
                if (!SQLiteDatabase.CreateIfMissing(dbPath))
                {
                    Logger.Instance.Error("GetHistoryEvents - DB is missing: " + dbPath);
                    // A file that is missing and cannot be created leaves the list unchanged, and
                    // no exception is thrown.
                    return data;
                }

                SQLiteDatabase db = new SQLiteDatabase(dbPath);

                string jsonPacket = string.Empty;
                foreach (string query in queries)
                {
                    // A null parameter list is passed because these history queries take no
                    // arguments.
                    DataTable dt = db.GetDataTable(query, null);
                    if (null == dt)
                    {
                        throw new Exception("db.GetDataTable returned null");
                    }
                    foreach (DataRow row in dt.Rows)
                    {
                        jsonPacket = string.Empty;
                        try
                        {
                            // jsonTextRowNumber is a column index within the row. An index that is
                            // out of range skips the row without logging.
                            jsonPacket = row[jsonTextRowNumber].ToString();
                        }
                        catch (Exception)
                        {
                            //  should not land here, if sql query is proper
                        }
                        if (!string.IsNullOrEmpty(jsonPacket))
                        {
                            // The packet is parsed and serialised again, so the list holds
                            // GenericPacket's JSON form rather than the stored text.
                            data.Add(new GenericPacket(jsonPacket).ToJson());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetHistoryEvents Error - " + ex.Message);
            }

            return data;
        }

        /// <summary>
        /// This overload always starts from a new list, so the result never contains rows from the
        /// caller. The packet JSON is always read from column index 5, so every query in Queries
        /// must select it as its sixth column. lastDays may be fractional: 0.5 sets the cut-off
        /// twelve hours before now.
        /// </summary>
        public static List<string> GetDataBaseTables(string dbPath, List<string> Queries, double lastDays)
        {
            List<string> data = new List<string>();
            try
            {
                // N days earlier date time
                Int32 nDaysEarlier = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastDays));
                // Setup the parameters
                List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("@time", nDaysEarlier.ToString())
                };
                // The cut-off is a time_t value. For lastDays = 7, @time is the local time seven
                // days ago converted by DateTimeToTimeT, and it is bound as a decimal string.
                data = GetDataBaseTables(data, dbPath, Queries, args, 5);
            }
            catch (Exception ex)
            {
                // The inner GetDataBaseTables logs and swallows its own errors. This catch
                // therefore sees only failures from building the cut-off time, and it returns the
                // list as it stood.
                Logger.Instance.Error("GetDataBaseTables Exception - " + ex.Message);
            }
            return data;
        }
        /// <summary>
        /// It executes the query. It supports insert, update, and delete queries with parameters.
        /// </summary>
        /// <param name="dbPath">Database where to execute the query specifies database to use</param>
        /// <param name="sqlQuery"> SQL query to execute. Its type should not be Select. Select type query fails with exception</param>
        /// <param name="kvArgs">specifies the list of parameter to be used with the query</param>
        /// <returns>no of rows affected. 0 means no row affected. null means failure</returns>
        public static int? ExecuteNonQueryWithParams(string dbPath, string sqlQuery, List<KeyValuePair<string, string>> kvArgs)
        {
            try
            {
                // A missing file is created; one that cannot be created returns null, as a failed execution does. Zero means
                // the statement ran and changed no rows.
                if (!SQLiteDatabase.CreateIfMissing(dbPath))
                {
                    Logger.Instance.Error("ExecuteNonQueryWithParams - DB is missing: " + dbPath);
                    return null;
                }
                SQLiteDatabase db = new SQLiteDatabase(dbPath);
                int? rowsAffected = db.ExecuteNonQueryWithParams(sqlQuery, kvArgs);
                if (!rowsAffected.HasValue)
                {
                    return null;
                }
                return rowsAffected.Value;
            }
            catch (Exception ex1)
            {
                // An exception from the wrapper is logged and returns null, the same result as a
                // failed execution.
                Logger.Instance.Error("ExecuteNonQueryWithParams Exception - " + ex1.Message);
            }
            return null;
        }
        /// <summary>
        /// defaultVar is returned when the file is missing and cannot be created, after an exception, and in whatever
        /// cases the wrapper itself falls back to it.
        /// </summary>
        public static string ExecuteScalar(string dbPath, string sqlQuery, List<KeyValuePair<string, string>> kvArgs, string defaultVar)
        {
            try
            {
                if (!SQLiteDatabase.CreateIfMissing(dbPath))
                {
                    Logger.Instance.Error("ExecuteScalar - DB is missing: " + dbPath);
                    return defaultVar;
                }
                SQLiteDatabase db = new SQLiteDatabase(dbPath);
                return db.ExecuteScalar(sqlQuery, kvArgs, defaultVar);
            }
            catch (Exception ex1)
            {
                Logger.Instance.Error("ExecuteScalar Exception - " + ex1.Message);
            }
            return defaultVar;
        }

        /// <summary>
        /// Builds an OR clause from the listed flags that are set in mask. For column "Type", mask
        /// 5 and values [1,2,4], the result is "(Type=1 OR Type=4)".
        /// </summary>
        public static string MaskToSQLOR(string tableColumnName, int mask, List<int> values)
        {
            try
            {
                string masks = string.Empty;
                // The output follows the order of values, and a duplicate value adds the same term
                // twice.
                foreach (int i in values)
                {
                    // bit  Set test
                    if ((mask & i) != 0)
                    {
                        // " OR " goes only between terms, never before the first one.
                        if (!string.IsNullOrEmpty(masks))
                        {
                            masks += " OR ";
                        }
                        masks += tableColumnName + "=" + i;
                    }
                }
                // If none of the listed flags is set (for example mask 8 with values [1,2,4]), the
                // result falls back to an exact match on the whole mask: "(Type=8)".
                if (string.IsNullOrEmpty(masks))
                {
                    masks += tableColumnName + "=" + mask;
                }
                // The parentheses keep the ORs grouped when the clause is joined to a query with
                // AND.
                return "(" + masks + ")";
            }
            catch (Exception ex1)
            {
                Logger.Instance.Error("MaskToSQLOR Error - " + ex1.Message);
            }
            // Returns empty on an error, such as a null values list. An empty clause placed into a
            // query makes that query invalid.
            return string.Empty;
        }

        public static long GetROI(string databasePath, string sqlQuery, long lastDays)
        {
            try
            {
                // lastDays is a whole number of days here, unlike the double taken by
                // GetDataBaseTables.
                Int32 nDaysEarlier = CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastDays));
                List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("@time", nDaysEarlier.ToString())
                };
                // "0" is the fallback, so an empty or missing database gives 0. A scalar that is not a
                // number makes Convert throw, which is caught below and also gives 0.
                return Convert.ToInt64(ExecuteScalar(databasePath, sqlQuery, args, "0"));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Common.GetROI Error - " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Turns stored packets into history rows. Each key is the packet JSON and each value holds
        /// its DB attribute flags. The result is never null and is empty when data is null.
        /// </summary>
        public static List<AVScanHistoryItem> GenerateAntiMalwareHistoryReport(List<KeyValuePair<string, DBAttribute>> data, ReportFilterData2 filterData)
        {
            // atcItems exists only for this call. Grouping by channel id therefore covers only the
            // packets in this data list, never those from an earlier report.
            List<AVScanHistoryItem> returnList = null;
            Dictionary<string, ATCItem> atcItems = new Dictionary<string, ATCItem>();
            try
            {
                returnList = new List<AVScanHistoryItem>();
                if (null == data)
                {
                    return returnList;
                }
                // One GenericPacket is reused and Reset for every entry, so no field is carried
                // over from the previous packet.
                AVUtils.ScanMode scanMode = AVUtils.ScanMode.scanModeUnknown;
                GenericPacket tempPacket = new GenericPacket();
                foreach (var kvp in data)
                {
                    tempPacket.Reset();
                    tempPacket.GetPacket(kvp.Key);
                    // A packet with no ScanMode reads as scanModeUnknown, and the filter below
                    // always lets it through.
                    scanMode = (AVUtils.ScanMode)tempPacket.GetIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeUnknown);
                    // A null filter, a filter holding only ScanUnset, or a packet with no ScanMode
                    // lets the packet through. Otherwise the packet's mode must be in the filter.
                    if (null == filterData
                        || (filterData.scanModes.Count == 1 && filterData.scanModes.Contains(AVUtils.ScanMode.scanModeUnknown))
                        // if incoming stream data scanmode is unset or
                        || (scanMode == AVUtils.ScanMode.scanModeUnknown)
                        // if incoming list contains the scan mode
                        || filterData.scanModes.Contains(scanMode))
                    {
                        // this is a simple implementation to display 2-row for BAC
                        // it is to display list of apps blocked + the ability to undo the block, in a single row
                        AVScanHistoryItem h = new AVScanHistoryItem();
                        // App-blocking packets are grouped by channel id. Only the first one
                        // becomes a row, and the later ones only change the totals applied in
                        // post-processing.
                        if (tempPacket.type == AVScanner.PGAType)
                        {
                            // A new entry starts at count 0 and is incremented straight away, so
                            // the first packet on a channel leaves count at 1.
                            if (!atcItems.ContainsKey(tempPacket.channelid))
                            {
                                // first time
                                atcItems.Add(tempPacket.channelid, new ATCItem()
                                {
                                    count = 0,
                                    objectAction = AVUtils.ObjectActionFlags.objectActionBlocked,
                                    userChnagedAction = false
                                });
                            }
                            atcItems[tempPacket.channelid].count++; // increment PGRAMAX detection
                            atcItems[tempPacket.channelid].userChnagedAction |= (kvp.Value & DBAttribute.UserAppliedActions) == DBAttribute.UserAppliedActions;
                            // A packet with no ObjectActionFlags reads as blocked. Each packet
                            // overwrites the action, so the last packet in the list decides it.
                            atcItems[tempPacket.channelid].objectAction = (AVUtils.ObjectActionFlags)tempPacket.GetIntValue("ObjectActionFlags", (int)AVUtils.ObjectActionFlags.objectActionBlocked);
                            // Every packet after the first on a channel is dropped here, before
                            // any field of h is filled.
                            if (atcItems[tempPacket.channelid].count > 1)
                            {
                                // continue parsing
                                // do not add in the history
                                continue;
                            }
                        }

                        h.ScanMode = scanMode;

                        // A stored ScanName takes priority. Reporter.GetProducer is used only when
                        // ScanName is missing or empty.
                        if (!string.IsNullOrEmpty(tempPacket.GetValue("ScanName", "")))
                        {
                            h.Producer = tempPacket.GetValue("ScanName", "");
                        }
                        else
                        {
                            h.Producer = Reporter.GetProducer(tempPacket);
                        }
                        h.ChannelID = tempPacket.channelid;
                        // CreationTime is a time_t value. When it is missing, 0 is passed to
                        // TimeTToDateTime.
                        h.DetectionTime = CommonHelper.TimeTToDateTime(tempPacket.GetIntValue("CreationTime", 0));
                        // This runs after DetectionTime is set because it takes that value as its
                        // input.
                        Reporter.GetTimeAgoDescription(h.DetectionTime, h);
                        // MalwaresDetected defaults to 0 when it is missing. For conclude and
                        // detect packets of the scan types it is replaced by the typed packet's
                        // value below.
                        Int32 detectionCount = tempPacket.GetIntValue("MalwaresDetected", 0);
                        Int32 disinfectedCount = 0;

                        // Real-time, on-demand and DS scan packets take their counts from the
                        // typed packet when it is a conclude or detect subtype. Other subtypes
                        // keep MalwaresDetected and a resolved count of 0.
                        if (tempPacket.type == AVScanner.RTType
                                || tempPacket.type == AVScanner.ODType
                                || tempPacket.type == AVScanner.DSType)
                        {
                            if (AVScanner.SubTypeConcludeScanPacket == tempPacket.subtype)
                            {
                                // The generic packet is turned back into JSON and parsed as the
                                // typed packet, so that TotalResolved can be read.
                                AVConcludeScanPacket concludeScanPacket = AVConcludeScanPacket.GetPacketEx(tempPacket.ToJson());
                                disinfectedCount = concludeScanPacket.TotalResolved;
                                detectionCount = concludeScanPacket.MalwaresDetected;
                            }
                            else if (AVScanner.SubTypeMalwareDetectPacket == tempPacket.subtype)
                            {
                                // remediate count though represents threat removal done at the instance
                                // TotalResolved ensures we take the actual remediate count
                                AVMalwareDetectPacket p = new AVMalwareDetectPacket();
                                AVMalwareDetectPacket malwareDetectPacket = AVMalwareDetectPacket.GetPacketEx(tempPacket.ToJson());
                                disinfectedCount = malwareDetectPacket.TotalResolved;
                                detectionCount = malwareDetectPacket.MalwaresDetected;
                            }
                            try
                            {
                                h.DetectedCount = Convert.ToInt32(detectionCount);
                            }
                            catch (Exception)
                            {
                                // Dont bother in case of error
                            }

                            // The "resolved" wording is used only when both counts are positive.
                            // Zero resolved falls through to the plain "detected" wording below.
                            if (disinfectedCount > 0 && detectionCount > 0)
                            {
                                if (disinfectedCount == detectionCount)
                                {
                                    if(detectionCount == 0)
                                    {
                                        h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_ZeroThreatsResolved");
                                    }
                                    else if(detectionCount == 1)
                                    {
                                        h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_OneThreatsResolved");
                                    }
                                    else
                                    {
                                        // With 4 detected and 4 resolved, the row uses the
                                        // JID_SomeThreatsResolved format with 4 filled in.
                                        h.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_SomeThreatsResolved"), detectionCount);
                                    }
                                }
                                else
                                {
                                    // Program logic error - disinfectedCount with a partial detection count
                                    // the tables are not coupled properly
                                    int tempDetectionCount = 0;
                                    // Shows the unresolved remainder. With 5 detected and 2
                                    // resolved, the text gets 3 and 2, and both are highlighted.
                                    tempDetectionCount = detectionCount - disinfectedCount;
                                    // When more are resolved than detected, the error is logged
                                    // and the full detection count is shown in the text instead.
                                    if (tempDetectionCount <= 0)
                                    {
                                        Jalvivik.Common.Logger.Instance.Error(string.Format("GenerateAntiMalwareHistoryReport Logic Error, packet:{0}, disinfectedCount:{1}, malwaresCount:{2}", tempPacket.ToJson(), disinfectedCount, detectionCount), true);
                                        tempDetectionCount = detectionCount;
                                    }
                                    h.ActivityDescription = ResourceMgr.Instance.GetTokendStringValue("JID_ThreatsDetectedResolved", new List<string>{
                                        tempDetectionCount.ToString(),
                                        disinfectedCount.ToString()
                                    },"");
                                    
                                    h.ResolvedCountHighLighted = disinfectedCount.ToString();
                                    h.ActivityDescriptionHighLighted = (detectionCount - disinfectedCount).ToString();
                                }
                            }
                            else if (detectionCount == 0)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_ZeroThreatsDetected");
                            }
                            else if (detectionCount == 1)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_OneThreatsDetected");
                            }
                            else
                            {
                                h.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_SomeThreatsDetect"), detectionCount);
                            }
                        }
                        else if (tempPacket.type == AVScanner.PGAType)
                        {
                            // Only the first packet on a channel reaches this point.
                            // Post-processing replaces the count and the wording set here with the
                            // channel totals.
                            try
                            {
                                h.DetectedCount = Convert.ToInt32(detectionCount);
                            }
                            catch (Exception)
                            {
                                // Dont bother in case of error
                            }
                            // An app-blocking row always shows at least 1, even when the packet
                            // reports no detections.
                            if (h.DetectedCount == 0)
                            {
                                h.DetectedCount = 1;
                            }
                            if (detectionCount == 0)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_ZeroAppBlocked");
                            }
                            else if (detectionCount == 1)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_OneAppBlocked");
                            }
                            else
                            {
                                h.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_SomeAppBlocked"), detectionCount);
                            }
                        }
                        else if (tempPacket.type == NetFilter.MalPlgType)
                        {
                            // Website-blocking rows take MalwaresDetected as it is, with no
                            // minimum of 1 as app-blocking rows have.
                            try
                            {
                                h.DetectedCount = Convert.ToInt32(detectionCount);
                            }
                            catch (Exception)
                            {
                                // Dont bother in case of error
                            }
                            if (detectionCount == 0)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_ZeroWebsitesBlocked");
                            }
                            else if (detectionCount == 1)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_OneWebsiteBlocked");
                            }
                            else
                            {
                                h.ActivityDescription = string.Format(ResourceMgr.Instance.GetValue("JID_SomeWebsitesBlocked"), detectionCount);
                            }
                        }
                        else if (tempPacket.type == AVScanner.PrivacyType)
                        {
                            // Camera and microphone packets are left out entirely while
                            // EnableCamMicDetector is off, and they are not counted anywhere.
                            if (!ObjectModule.TODO.TODO.EnableCamMicDetector)
                            {
                                continue;
                            }
                            try
                            {
                                h.DetectedCount = Convert.ToInt32(detectionCount);
                            }
                            catch (Exception)
                            {
                            }
                            // The stored AppItem decides the wording. Any capability other than
                            // Camera is reported as microphone.
                            AppsMgr.AppItem item = NewtonsoftHelper.DeserializeObject<AppsMgr.AppItem>(tempPacket.GetValue("AppItem", ""), true);
                            if (item.Capabilities == AppsMgr.AppCapability.Camera)
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_CameraDetected");
                                h.ActivityDescriptionHighLighted = ResourceMgr.Instance.GetValue("JID_Camera").ToLower();
                            }
                            else
                            {
                                h.ActivityDescription = ResourceMgr.Instance.GetValue("JID_MicrophoneDetected");
                                h.ActivityDescriptionHighLighted = ResourceMgr.Instance.GetValue("JID_Microphone").ToLower();
                            }
                        }
                        // The attribute flags must be present in full for each of these to be
                        // true. Only partly set flags count as false.
                        h.UserPerformedActions = (kvp.Value & DBAttribute.UserAppliedActions) == DBAttribute.UserAppliedActions;
                        h.ScannerPerformedActions = (kvp.Value & DBAttribute.ScannerAppliedActions) == DBAttribute.ScannerAppliedActions;
                        // A packet of any type not handled above still becomes a row. Only
                        // ScanMode, Producer, ChannelID, the time fields and the action flags are
                        // set on it here.
                        returnList.Add(h);
                    }
                }

                // post processing
                foreach (AVScanHistoryItem item in returnList)
                {
                    // Applies the final totals to each app-blocking row. This must run after the
                    // loop because the count is known only once every packet has been read.
                    if (atcItems.ContainsKey(item.ChannelID))
                    {
                        // update the description field here
                        item.DetectedCount = atcItems[item.ChannelID].count;
                        // The wording follows the last action seen on the channel: "blocked"
                        // unless the Allowed flag is set.
                        if ((atcItems[item.ChannelID].objectAction & AVUtils.ObjectActionFlags.objectActionNoActionTaken) != AVUtils.ObjectActionFlags.objectActionNoActionTaken)
                        {
                            // The detected wording is used only when every bit of
                            // objectActionNoActionTaken is set in the last action. Any other
                            // action value gives the blocked wording.
                            item.ActivityDescription = ResourceMgr.Instance.GetValue(atcItems[item.ChannelID].count == 1 ? "JID_OneAppBlocked" : "JID_SomeAppBlocked"); ;
                        }
                        else
                        {
                            item.ActivityDescription = ResourceMgr.Instance.GetValue(atcItems[item.ChannelID].count == 1 ? "JID_AppControlThreatDetect2" : "JID_AppControlThreatsDetect2"); ;
                        }
                        // The count is formatted in only for plural resources. A format failure
                        // leaves the unformatted resource text in place.
                        if (atcItems[item.ChannelID].count != 1)
                        {
                            try
                            {
                                item.ActivityDescription = string.Format(item.ActivityDescription, atcItems[item.ChannelID].count);
                            }
                            catch { }
                        }
                        // The row shows a user action if any packet on the channel had one, not
                        // only the first packet.
                        item.UserPerformedActions = atcItems[item.ChannelID].userChnagedAction;
                    }
                }
            }
            catch (Exception ex1)
            {
                // An exception returns whatever rows were built so far, and none of the
                // post-processing is guaranteed.
                Logger.Instance.Error("Error -" + ex1.Message);
            }
            // returnList is created as the first step of the try. The list that is returned
            // therefore exists even when data is null or processing stops early.
            return returnList;
        }
        #endregion
    }
}
