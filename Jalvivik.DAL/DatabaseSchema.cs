using System;

namespace Jalvivik.DAL
{
    /// <summary>
    /// The tables of the suite's local databases, one schema per kind of file. SQLiteDatabase
    /// runs the schema when it creates a missing file. Column types follow how the DAL's SQL
    /// uses them: times, counts and flag masks are INTEGER, Val is compared with 'true' and
    /// summed so it is NUMERIC, everything else is TEXT.
    /// </summary>
    public static class DatabaseSchema
    {
        /// <summary>
        /// AmReports.db and MalwarePlg.db (AntiVirusDAL).
        /// </summary>
        public const string AntiVirusEvents = @"
CREATE TABLE IF NOT EXISTS [Events] (
    [Type] TEXT,
    [Subtype] TEXT,
    [ID] TEXT,
    [DetectionID] TEXT,
    [QurantineID] TEXT,
    [ObjectMD5] TEXT,
    [ObjectSHA2] TEXT,
    [Time] INTEGER,
    [MalwaresDetected] INTEGER,
    [RowJsonData] TEXT,
    [Attributes] INTEGER
);";

        /// <summary>
        /// JalvivikEvents.db of the suite, Tuneup, Backup and VPN, and ScamEvents.db (ProductDAL,
        /// TuneupDAL, BackupRestoreDAL, VPNDal, ScamDAL).
        /// </summary>
        public const string ProductEvents = @"
CREATE TABLE IF NOT EXISTS [Events] (
    [Type] TEXT,
    [Subtype] TEXT,
    [ID] TEXT,
    [Time] INTEGER,
    [Val] NUMERIC,
    [RowJsonData] TEXT
);";

        /// <summary>
        /// pgm_access.db and IDTheft.db (AppControlDAL, IDTheftDAL, CommonDAL.GetVariable).
        /// </summary>
        public const string ProgramAccess = @"
CREATE TABLE IF NOT EXISTS [Applications] (
    [ID] INTEGER PRIMARY KEY,
    [Groupid] INTEGER,
    [ApplicationCheckSum] TEXT,
    [ApplicationPath] TEXT,
    [UI] INTEGER,
    [Engine] INTEGER,
    [update_time] INTEGER
);
CREATE TABLE IF NOT EXISTS [Variables] (
    [Key] TEXT PRIMARY KEY,
    [Value] TEXT
);";

        /// <summary>
        /// MyKids.db (MyKidsDAL). The column order is the one MyKidsDBIndex gives, since
        /// "SELECT *" rows are read by those positions.
        /// </summary>
        public const string MyKids = @"
CREATE TABLE IF NOT EXISTS [HttpFltHistory] (
    [ID] INTEGER PRIMARY KEY,
    [From_time] INTEGER,
    [To_time] INTEGER,
    [UserID] INTEGER,
    [SID] TEXT,
    [UserName] TEXT,
    [WindowsAccount] TEXT,
    [IsDomainAccount] INTEGER,
    [Protocol] TEXT,
    [ConnDomain] TEXT,
    [Domain] TEXT,
    [Occurrences_Count] INTEGER,
    [CategoryGroups] TEXT,
    [Categories] TEXT,
    [Action] INTEGER,
    [Reason] INTEGER,
    [Attribute] INTEGER,
    [ProcessName] TEXT,
    [IsBrowser] INTEGER
);";

        /// <summary>
        /// Picks the schema by the file's name, whatever folder it is in; null for a file the DAL
        /// does not know. The DAL's paths name "Databases\X.db", so both separators end the folder.
        /// </summary>
        public static string ForFile(string dbFilePath)
        {
            // With no separator LastIndexOfAny gives -1, so the whole string is the name. Lowering
            // it makes the match case-insensitive, and a null path throws. Several products keep a
            // JalvivikEvents.db in their own folders, so only the name decides.
            string name = dbFilePath.Substring(dbFilePath.LastIndexOfAny(new char[] { '\\', '/' }) + 1).ToLowerInvariant();
            switch (name)
            {
                case "amreports.db":
                case "malwareplg.db":
                    return AntiVirusEvents;
                case "jalvivikevents.db":
                case "scamevents.db":
                    return ProductEvents;
                case "pgm_access.db":
                case "idtheft.db":
                    return ProgramAccess;
                // Both MyKids.db paths in MyKidsDAL, under the MyKids and the malware plugin
                // folders, get this schema.
                case "mykids.db":
                    return MyKids;
            }
            // A path ending in a separator leaves an empty name, which falls through to null like
            // any other unlisted name.
            return null;
        }
    }
}
