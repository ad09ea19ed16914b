/*
 * Builds the progress and completion messages for a backup run as named values on the inherited
 * packet store. The constructors stamp a creation time and set Val to false. The failure
 * constructor also copies every value from the request, then overrides type, channel, priority and
 * result. SetRunning and SetCompleted both start with ResetVals(false) and then write their fields
 * into the same instance. SetCompleted can first parse the text of an earlier response packet, so
 * values from that packet carry into the final message unless they are overwritten.
 */
using System;
using Jalvivik.Common;
using System.Diagnostics.CodeAnalysis;


namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]

    public class BackupResponsePacket : GenericPacket
    {
        public BackupResponsePacket() : base()
        {
            // CreationTime holds the current local time converted by CommonHelper.DateTimeToTimeT
            // and stored with AddIntValue.
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            AddBooleanValue(Protocol.Val, false);
        }
        public BackupResponsePacket(BackupRequestPacket requestPacket, string error)
        {
            // The request's values are copied first, so the assignments below replace any copied
            // keys with the same names.
            SetAllValues(requestPacket.GetAllValues());
            Set(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupResponse, requestPacket.channelid);
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;

            AddBooleanValue(Protocol.Val, false);
            // The feature type goes through the request's parsing getter and is written back by
            // name, so an unparsable value becomes UnknownFeature here.
            ScanFeatureType = requestPacket.ScanFeatureType;
        }

        /// <summary>
        /// Writes a Running status with a Pending result, plus the file counts and sizes, elapsed
        /// time, Progress and display text, each under its own key.
        /// </summary>
        public void SetRunning(string subType, Net.FeatureType featureType, long completedFilesCount, long totalFilesCount, long totalFilesSize, long completedFilesSize, long unchangedFilesCount, string backupState, int Progress, string msg, long failedFilesCount, string channelid, Backup.BackupType backupType, int scanTimeElapsed, bool isEvent)
        {
            // Runs before any value is written, so every field below is added after the reset.
            ResetVals(false);
            Set(Protocol.Backup.Type, subType, channelid);
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            ScanFeatureType = featureType; BackupType = backupType;
            AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            AddValue(Protocol.Status.Type, Protocol.Status.Running);
            AddValue(Protocol.Result.Type, Protocol.Result.Pending);
            TotalFiles = totalFilesCount;
            TotalSize = totalFilesSize;
            UnchangedFiles = unchangedFilesCount;
            CompletedFiles = completedFilesCount;
            CompletedSize = completedFilesSize;
            IsEvent = isEvent;
            // Event updates carry a second flag, DisplayEventMessage, next to IsEvent. This method
            // writes it only when isEvent is true.
            if (isEvent)
                AddBooleanValue("DisplayEventMessage", true);
            ScanTimeElapsed = scanTimeElapsed;
            AddIntValue(Protocol.Progress.Type, Progress);
            AddValue(Protocol.Result.DisplayMsg, msg);
        }
        /// <summary>
        /// Turns the packet into the final Completed message. Val mirrors success, and msg goes to
        /// DisplayMsg on success or to ErrorMsg on failure.
        /// </summary>
        public void SetCompleted(string subType, string channelid, Net.FeatureType featureType, Backup.BackupType backupType, bool success, bool aborted, string msg, bool accountOutOfQuota, string lastResponsePacket)
        {
            ResetVals(false);
            // When text from an earlier packet is supplied, it is parsed into this instance while
            // holding a lock on the object, so its values stay unless a later line overwrites
            // them.
            if (!string.IsNullOrEmpty(lastResponsePacket))
                lock (this)
                    GetPacket(lastResponsePacket);
            // Set runs after GetPacket, so the given subType and channelid replace whatever the
            // parsed packet held.
            Set(Protocol.Backup.Type, subType, channelid);
            AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            AddValue(Protocol.Status.Type, Protocol.Status.Completed);
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            BackupType = backupType;
            ScanFeatureType = featureType;
            AccountOutOfQuota = accountOutOfQuota;
            Aborted = aborted;

            AddBooleanValue(Protocol.Val, success);
            if (success)
            {
                AddValue(Protocol.Result.Type, Protocol.Result.Succeeded);
                AddValue(Protocol.Result.DisplayMsg, msg);
            }
            else
            {
                AddValue(Protocol.Result.Type, Protocol.Result.Failed);
                AddValue(Protocol.Result.ErrorMsg, msg);
            }
        }

        /// <summary>
        /// Stored as a boolean key; an absent key reads as false.
        /// </summary>
        public bool AccountOutOfQuota
        {
            get { return GetBooleanValue("AccountOutOfQuota", false); }
            set { AddBooleanValue("AccountOutOfQuota", value); }
        }
        public bool IsEvent
        {
            get { return GetBooleanValue("IsEvent", false); }
            set { AddBooleanValue("IsEvent", value); }
        }

        /// <summary>
        /// This and the other long counters read 0 when their key is absent.
        /// </summary>
        public long CompletedFiles
        {
            get { return GetLongValue("CompletedFiles", 0); }
            set { AddLongValue("CompletedFiles", value); }
        }
        public long CompletedSize
        {
            get { return GetLongValue("CompletedSize", 0); }
            set { AddLongValue("CompletedSize", value); }
        }
        public long TotalFiles
        {
            get { return GetLongValue("TotalFiles", 0); }
            set { AddLongValue("TotalFiles", value); }
        }
        public long TotalSize
        {
            get { return GetLongValue("TotalSize", 0); }
            set { AddLongValue("TotalSize", value); }
        }
        public Int32 ScanTimeElapsed
        {
            get { return GetIntValue("ScanTimeElapsed", 0); }
            set { AddIntValue("ScanTimeElapsed", value); }
        }
        public long FailedFiles
        {
            get { return GetLongValue("FailedFiles", 0); }
            set { AddLongValue("FailedFiles", value); }
        }
        public long UnchangedFiles
        {
            get { return GetLongValue("UnchangedFiles", 0); }
            set { AddLongValue("UnchangedFiles", value); }
        }
        /// <summary>
        /// Stored as the enum's integer; it reads back as BackupType.Invalid when absent.
        /// </summary>
        public Backup.BackupType BackupType
        {
            get { return (Backup.BackupType)GetIntValue("BackupType", (int)Backup.BackupType.Invalid); }
            set { AddIntValue("BackupType", (int)value); }
        }
        public bool Aborted
        {
            get { return GetBooleanValue("Aborted", false); }
            set { AddBooleanValue("Aborted", value); }
        }
        /// <summary>
        /// Stored by enum name. A missing or unrecognised name makes Enum.Parse throw, and the
        /// getter returns UnknownFeature.
        /// </summary>
        public Net.FeatureType ScanFeatureType
        {
            get
            {
                try { return (Net.FeatureType)Enum.Parse(typeof(Net.FeatureType), GetValue("ScanFeatureType", "")); }
                catch (Exception) { }
                return Net.FeatureType.UnknownFeature;
            }

            set { AddValue("ScanFeatureType", value.ToString()); }
        }
        public string ScanRequestedHeader
        {
            get { return GetValue("ScanRequestedHeader", ""); }
            set { AddValue("ScanRequestedHeader", value); }
        }
        public string ScanName
        {
            get { return GetValue("ScanName", ""); }
            set { AddValue("ScanName", value); }
        }


    }  // end of class BackupResponsePacket
}  // end of namespace
