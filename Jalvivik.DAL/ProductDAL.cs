/*
 * Writes packets as rows of the Events table, reads them back, and prunes old rows. StorePacket
 * turns a GenericPacket into one parameterised insert. It stores the whole packet as JSON beside
 * its type, subtype, channel ID, creation time and lowercased value. The two history getters
 * insert a row limit into fixed SELECTs for successful Updater events, newest first, and pass them
 * to CommonDAL.GetHistoryEvents for the product database. DeleteRecords removes rows at or before
 * a cutoff computed from a day count.
 */
namespace Jalvivik.DAL
{
    using Jalvivik.Common;
    using Jalvivik.ObjectModule;
    using System;
    using System.Collections.Generic;

    public class ProductDAL
    {
        /// <summary>
        /// Time receives the packet's CreationTime text, which is a time_t. This is the same scale
        /// that DeleteRecords compares against.
        /// </summary>
        private static string JALVIVIK_SQL_INSERT = @"INSERT INTO [Events] ([Type], [Subtype], [ID], [Time], [Val], [RowJsonData]) VALUES (@type, @subtype, @id, @time, @val, @RowJsonData)";

        private static string JALVIVIK_CLEANHOUSE = @"DELETE FROM [Events] WHERE [Time]<=@time";

        /// <summary>
        /// $$limit_count$$ is a text placeholder, not a SQL parameter, and GetLimitText's output
        /// replaces it before the query runs. Only rows whose Val is exactly 'true' match.
        /// </summary>
        private static string JALVIVIK_SQL_GETUpdaterEvents = @"SELECT * from Events where Type = 'Updater' AND (Subtype = 'AVSigUpdate' OR Subtype = 'ATCSigUpdate' Or Subtype = 'ProductUpdate') AND Val = 'true' ORDER BY [Time] DESC LIMIT $$limit_count$$";

        private static string JALVIVIK_SQL_GETProductUpdaterEvents = @"SELECT * from Events where Type = 'Updater' AND Subtype = 'ProductUpdate' AND Val = 'true' ORDER BY [Time] DESC LIMIT $$limit_count$$";

        public static bool StorePacket(GenericPacket packet, string databasePath)
        {
            try
            {
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@type", packet.type));
                paramList.Add(new KeyValuePair<string, string>("@subtype", packet.subtype));
                paramList.Add(new KeyValuePair<string, string>("@id", packet.channelid));
                paramList.Add(new KeyValuePair<string, string>("@time", packet.GetValue("CreationTime", "")));
                // Lowercasing lets a stored "True" or "TRUE" match the Val = 'true' filter of both
                // history queries.
                paramList.Add(new KeyValuePair<string, string>("@val", packet.GetValue(Protocol.Val, "").ToLower()));
                paramList.Add(new KeyValuePair<string, string>("@RowJsonData", packet.ToJson()));
                int? result = CommonDAL.ExecuteNonQueryWithParams(databasePath, JALVIVIK_SQL_INSERT, paramList);
                // A null result and zero affected rows both mean nothing was inserted. Any
                // exception is logged and also yields false.
                if (result == null || result == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Exception - " + eX.Message);
            }

            return false;
        }

        public static List<string> GetAVUpdateHistoryEvents(string limitCount)
        {
            List<string> result = new List<string>();
            try
            {
                List<string> sqls = new List<string>();
                sqls.Add(JALVIVIK_SQL_GETUpdaterEvents.Replace("$$limit_count$$", GetLimitText(limitCount)));
                // The empty list is passed in and replaced by the returned one. If anything
                // throws, the empty list is what the caller gets.
                result = CommonDAL.GetHistoryEvents(result, CommonDAL.ProductDataBaseFilePath, sqls, 5);
            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Exception - " + eX.Message);
            }

            return result;
        }

        public static List<string> GetProductUpdateHistoryEvents(string limitCount)
        {
            List<string> result = new List<string>();
            try
            {
                List<string> sqls = new List<string>();
                // Same as the AV history query but restricted to the ProductUpdate subtype.
                sqls.Add(JALVIVIK_SQL_GETProductUpdaterEvents.Replace("$$limit_count$$", GetLimitText(limitCount)));
                result = CommonDAL.GetHistoryEvents(result, CommonDAL.ProductDataBaseFilePath, sqls, 5);
            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Exception - " + eX.Message);
            }

            return result;
        }

        /// <summary>
        /// Turns the caller's limit into text for LIMIT. Null or empty gives Int32.MaxValue
        /// ("2147483647"), which in effect returns all rows. "20" gives "20". Text such as "abc"
        /// gives "0", so the query returns no rows. Only a parsed integer is ever put into the SQL.
        /// </summary>
        private static string GetLimitText(string limitCount)
        {
            if (string.IsNullOrEmpty(limitCount))
            {
                return Int32.MaxValue.ToString();
            }
            int limit;
            return Int32.TryParse(limitCount, out limit) ? limit.ToString() : "0";
        }

        /// <summary>
        /// Deletes events whose Time is at or before now minus lastDays, expressed as time_t.
        /// Fractional days work: 0.5 removes everything twelve hours old or older. Returns the
        /// affected row count, or 0 when the count is null or an exception is logged.
        /// </summary>
        public static int DeleteRecords(double lastDays, string databaseFilePath)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                dtNow = dtNow.ToLocalTime();
                int ct = CommonHelper.DateTimeToTimeT(dtNow.AddDays(-lastDays));
                List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
                paramList.Add(new KeyValuePair<string, string>("@time", ct.ToString()));
                int? result = CommonDAL.ExecuteNonQueryWithParams(databaseFilePath, JALVIVIK_CLEANHOUSE, paramList);
                if (result == null)
                {
                    return 0;
                }
                else
                {
                    return (int)result;
                }

            }
            catch (Exception eX)
            {
                Logger.Instance.Error("Exception - " + eX.Message);
            }

            return 0;
        }
    }
}
