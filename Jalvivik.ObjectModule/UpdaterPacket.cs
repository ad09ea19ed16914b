/*
 * Builds updater status messages for the control center and reads fields from updater packets.
 * Each Send method rebuilds the packet the same way: ResetVals, then Set with the updater type and
 * the caller's subtype and channel. It then adds status, result, progress, priority and a
 * CreationTime stamp, and finally calls WriteOnceW to the high-priority control center queue on
 * that channel. The read-only properties expose keep-alive, signature version and size, and the
 * creation time converted back to a DateTime.
 */
using System;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
	public class UpdaterPacket : GenericPacket
	{
		public UpdaterPacket()
			: base()
		{
            // CreationTime is a time_t integer taken from the local clock; DateTimeVal converts it
            // back.
            this.AddIntValue("CreationTime", Jalvivik.Common.CommonHelper.DateTimeToTimeT(DateTime.Now));
        }

        /// <summary>
        /// Sends Completed/Failed with the error text and progress "100", with Protocol.Val false,
        /// so a failed run is still reported with a final status.
        /// </summary>
        public void SendErrorPacket(string _subType, string _channelid, string error)
        {
            this.ResetVals();
            this.Set(Protocol.Updater.Type,
                     _subType,
                     _channelid);

            this.AddValue(Protocol.Status.Type, Protocol.Status.Completed);
            this.AddValue(Protocol.Result.Type, Protocol.Result.Failed);
            this.AddValue(Protocol.Result.ErrorMsg, error);
            this.AddValue(Protocol.Progress.Type, "100");
            this.AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            // Written again here, so the stored value is the send time rather than the time the
            // constructor ran.
            this.AddIntValue("CreationTime", Jalvivik.Common.CommonHelper.DateTimeToTimeT(DateTime.Now));
            this.AddBooleanValue(Protocol.Val, false);
            this.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, _channelid);
        }

        /// <summary>
        /// Same fields as SendErrorPacket, plus otherChannelID stored under currentActiveChannelID.
        /// </summary>
        public void SendAlreadyRunningPacket(string _subType, string _channelid, string otherChannelID, string error)
        {
            this.ResetVals();
            this.Set(Protocol.Updater.Type,
                     _subType,
                     _channelid);

            this.AddValue(Protocol.Status.Type, Protocol.Status.Completed);
            this.AddValue(Protocol.Result.Type, Protocol.Result.Failed);
            this.AddValue(Protocol.Result.ErrorMsg, error);
            this.AddValue(Protocol.Progress.Type, "100");
            this.AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            this.AddIntValue("CreationTime", Jalvivik.Common.CommonHelper.DateTimeToTimeT(DateTime.Now));
            this.AddBooleanValue(Protocol.Val, false);
            this.AddValue("currentActiveChannelID", otherChannelID);
            this.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, _channelid);
        }

        /// <summary>
        /// Sends Running/Pending with percent passed through as a string without checks. No
        /// Protocol.Val is written.
        /// </summary>
        public void SendProgressPacket(string _subType, string _channelid, string msg, string percent)
        {
            this.ResetVals();
            this.Set(Protocol.Updater.Type,
                     _subType,
                     _channelid);

            this.AddValue(Protocol.Status.Type, Protocol.Status.Running);
            this.AddValue(Protocol.Result.Type, Protocol.Result.Pending);
            this.AddValue(Protocol.Progress.Type, percent);
            this.AddValue(Protocol.Result.DisplayMsg, msg);
            this.AddIntValue("CreationTime", Jalvivik.Common.CommonHelper.DateTimeToTimeT(DateTime.Now));
            this.AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            this.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, _channelid);
        }

        /// <summary>
        /// Sends Completed/Succeeded with progress "100", and val is passed through as
        /// Protocol.Val.
        /// </summary>
        public void SendCompletedPacket(string _subType, string _channelid, string msg, bool val, string readmeUrl = "")
        {
            this.ResetVals();
            this.Set(Protocol.Updater.Type,
                     _subType,
                     _channelid);

            this.AddValue(Protocol.Status.Type, Protocol.Status.Completed);
            this.AddValue(Protocol.Result.Type, Protocol.Result.Succeeded);
            this.AddValue(Protocol.Progress.Type, "100");
            this.AddValue(Protocol.Result.DisplayMsg, msg);
            this.AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            this.AddIntValue("CreationTime", Jalvivik.Common.CommonHelper.DateTimeToTimeT(DateTime.Now));
            this.AddBooleanValue(Protocol.Val, val);
            // A null or empty readmeUrl leaves ToolTip unset.
            if (string.IsNullOrEmpty(readmeUrl) == false)
            {
                this.ToolTip = readmeUrl;
            }

            this.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, _channelid);
        }

        public bool KeepAlivePacket
        {
            get
            {
                return this.GetBooleanValue("KeepAlive", false);
            }
        }

        public string SignatureVersion
        {
            get
            {
                return this.GetValue("SigVersion", "");
            }
        }

        public int SignatureSize
        {
            get
            {
                // Reads 0 when SigSize is absent.
                return this.GetIntValue("SigSize", 0);
            }
        }
        public DateTime DateTimeVal
        {
            get
            {
                // With no CreationTime key, the value 0 is what gets converted.
                return Jalvivik.Common.CommonHelper.TimeTToDateTime(this.GetIntValue("CreationTime", 0));
            }
        }
    }
}
