/*
 * Builds the progress and result messages for a restore as named values on the inherited packet
 * store. Every constructor except the parameterless one sets the Restore type with the response
 * sub-type and high priority. All constructors stamp a creation time and set Val to false. The
 * request-based constructors first copy every request value, and the error constructors mark the
 * result Failed with status Completed. SetRunning and SetCompleted reset the packet and rewrite it
 * for a progress update or the final outcome. SetCompleted can first parse an earlier response's
 * text so that its values carry over.
 */
using System;
using Jalvivik.Common;
using System.Diagnostics.CodeAnalysis;


namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]
    public class RestoreResponsePacket : GenericPacket
    {
        public RestoreResponsePacket() : base()
        {
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            AddBooleanValue(Protocol.Val, false);
        }
        public RestoreResponsePacket(GenericPacket requestPacket)
        {
            // The request's values are copied first, so Set and the keys written afterwards
            // replace any copies with the same names.
            SetAllValues(requestPacket.GetAllValues());
            Set(Protocol.Restore.Type, Protocol.Restore.SubTypeRestoreResponse, requestPacket.channelid);
            Priority = Protocol.Priority.High;
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            AddBooleanValue(Protocol.Val, false);
        }
        /// <summary>
        /// Unlike the other failure constructor, this one copies no request values.
        /// </summary>
        public RestoreResponsePacket(string channelid, string error)
        {
            // The channel comes straight from the argument instead of from a request packet.
            Set(Protocol.Restore.Type, Protocol.Restore.SubTypeRestoreResponse, channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            AddBooleanValue(Protocol.Val, false);
        }
        public RestoreResponsePacket(GenericPacket requestPacket, string error)
        {
            // Uses the same copy-then-override order as the constructor above, followed by the
            // Failed result, the error text and the Completed status.
            SetAllValues(requestPacket.GetAllValues());
            Set(Protocol.Restore.Type, Protocol.Restore.SubTypeRestoreResponse, requestPacket.channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            AddBooleanValue(Protocol.Val, false);
        }
        /// <summary>
        /// This flag and the counters below read false or 0 when their key is absent.
        /// </summary>
        public bool IsEvent
        {
            get { return GetBooleanValue("IsEvent", false); }
            set { AddBooleanValue("IsEvent", value); }
        }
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
        /// <summary>
        /// Writes a Running status with a Pending result, together with counts, sizes, elapsed
        /// time, Progress and display text. Unlike BackupResponsePacket.SetRunning, it also sets
        /// Val to false and takes no unchanged-file count or backup type.
        /// </summary>
        public void SetRunning(string subType, Net.FeatureType featureType, long completedFilesCount, long totalFilesCount, long totalFilesSize, long completedFilesSize, string backupState, int Progress, string msg, long failedFilesCount, string channelid, int scanTimeElapsed, bool isEvent)
        {
            // Runs first, so every value below is written after the reset.
            ResetVals(false);
            Set(Protocol.Restore.Type, subType, channelid);
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            ScanFeatureType = featureType;

            AddBooleanValue(Protocol.Val, false);
            AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            AddValue(Protocol.Status.Type, Protocol.Status.Running);
            AddValue(Protocol.Result.Type, Protocol.Result.Pending);
            TotalFiles = totalFilesCount;
            TotalSize = totalFilesSize;
            CompletedFiles = completedFilesCount;
            CompletedSize = completedFilesSize;

            IsEvent = isEvent;
            // DisplayEventMessage is added only for event updates; when isEvent is false this
            // method does not write it.
            if (isEvent)
                AddBooleanValue("DisplayEventMessage", true);
            ScanTimeElapsed = scanTimeElapsed;
            AddIntValue(Protocol.Progress.Type, Progress);
            AddValue(Protocol.Result.DisplayMsg, msg);
        }
        /// <summary>
        /// Produces the final Completed message: Val equals success, and msg lands in DisplayMsg
        /// when success is true or in ErrorMsg when it is false.
        /// </summary>
        public void SetCompleted(string subType, string channelid, Net.FeatureType featureType, bool success, string msg, string lastResponsePacket)
        {
            ResetVals(false);
            // The earlier packet's text is parsed while holding a lock on this object, and its
            // values survive unless a later line overwrites them.
            if (!string.IsNullOrEmpty(lastResponsePacket))
                lock (this)
                    GetPacket(lastResponsePacket);
            // Set follows GetPacket, so the supplied subType and channelid win over the parsed
            // ones.
            Set(Protocol.Restore.Type, subType, channelid);
            AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            AddValue(Protocol.Status.Type, Protocol.Status.Completed);
            AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            AddBooleanValue(Protocol.Val, success);
            ScanFeatureType = featureType;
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
        public Net.FeatureType ScanFeatureType
        {
            get
            {
                // A missing or unknown name makes Enum.Parse throw, and UnknownFeature is
                // returned.
                try { return (Net.FeatureType)Enum.Parse(typeof(Net.FeatureType), GetValue("ScanFeatureType", "")); }
                catch (Exception) { }
                return Net.FeatureType.UnknownFeature;
            }

            set { AddValue("ScanFeatureType", value.ToString()); }
        }

    }  // end of class RestoreResponsePacket
}  // end of namespace
