/*
 * Reports the progress of a fix-now remediation to the control center. The feature type is fixed
 * at construction and copied into every message. Each Notify/Send method follows the same
 * sequence: ResetVals, then fill status, result, command, title and message, then WriteOnceW to
 * the high-priority control center queue on the packet's channel. The methods differ in their
 * Status/Result pair and in IsRemediationCompleted, which only the error packet and
 * NotifySecureNowCompleted set to true.
 */
using Jalvivik.ObjectModule.Net;
using Jalvivik.Common;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule
{
    public class SecureNowPacket : GenericPacket
    {
        /// <summary>
        /// Set only by the two constructors that take a FeatureType. The parameterless constructor
        /// leaves it at the enum's default value, and that value then goes into every message.
        /// </summary>
        private FeatureType _featureType;

        public SecureNowPacket(string ChannelID, FeatureType featureType)
            : base()
        {
            _featureType = featureType;
            this.Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.SubTypeFixNowResponse, ChannelID);
        }

        /// <summary>
        /// Sends Running/Pending with the caller's progress text. jidMsg is a resource key looked
        /// up through ResourceMgr with an empty-string default, so an unknown key leaves
        /// DisplayMessage empty.
        /// </summary>
        public void NotifyRemediationRunning(string jidMsg, string progress, RemediationCommand command)
        {
            // Every Notify/Send method calls ResetVals before setting any field and WriteOnceW
            // after the last one, so the write sees all the values assigned in that call.
            this.ResetVals();
            this.IsRemediationCompleted = false;
            this.Priority = Protocol.Priority.High;
            this.Progress = progress;
            this.DisplayMessage = ResourceMgr.Instance.GetStringValue(jidMsg, "");
            this.RemediationCommand = command;
            this.RemediationTitle = RemediationUtils.GetRemediationTitle(command, _featureType);
            this.Status = Protocol.Status.Running;
            this.Result = Protocol.Result.Pending;
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }

        /// <summary>
        /// Progress is fixed at "100" and the pair is Completed/Succeeded.
        /// </summary>
        public void NotifyRemediationCompleted(string jidMsg, RemediationCommand command)
        {
            this.ResetVals();
            this.IsRemediationCompleted = false;
            this.Priority = Protocol.Priority.High;
            this.Progress = "100";
            this.DisplayMessage = ResourceMgr.Instance.GetStringValue(jidMsg, "");
            this.RemediationCommand = command;
            this.RemediationTitle = RemediationUtils.GetRemediationTitle(command, _featureType);
            this.Status = Protocol.Status.Completed;
            this.Result = Protocol.Result.Succeeded;
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }

        /// <summary>
        /// Carries the text in ErrorMessage instead of DisplayMessage, and sets no Progress.
        /// </summary>
        public void NotifyRemediationFailed(string jidMsg, RemediationCommand command, bool fatalError = false)
        {
            this.ResetVals();
            this.IsRemediationCompleted = false;
            this.FatalError = fatalError;
            this.Priority = Protocol.Priority.High;
            this.Result = Protocol.Result.Failed;
            this.ErrorMessage = ResourceMgr.Instance.GetStringValue(jidMsg, "");
            // When the resource lookup gives nothing, the raw jidMsg itself becomes the error
            // message, so a plain text passed in place of a key still appears.
            this.ErrorMessage = string.IsNullOrEmpty(this.ErrorMessage) ? jidMsg : this.ErrorMessage;
            this.RemediationCommand = command;
            this.RemediationTitle = RemediationUtils.GetRemediationTitle(command, _featureType);
            this.Status = Protocol.Status.Completed;
            this.Result = Protocol.Result.Failed;
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }

        /// <summary>
        /// Opening message: lists the features to fix, uses RemediationCommand.Invalid, sets
        /// Pending for both Status and Result, and sets no progress, message or title.
        /// </summary>
        public void NotifySecureNowStarted(List<FeatureType> unSecuredFeatures)
        {
            this.ResetVals();
            this.UnSecuredFeatures = unSecuredFeatures;
            this.IsRemediationCompleted = false;
            this.Priority = Protocol.Priority.High;
            this.RemediationCommand = RemediationCommand.Invalid;
            this.Status = Protocol.Status.Pending;
            this.Result = Protocol.Result.Pending;
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }

        public SecureNowPacket()
            : base()
        {
        }

        public SecureNowPacket(string Type, string Subtype, string ChannelID, FeatureType featureType)
            : base()
        {
            _featureType = featureType;
            this.Set(Type, Subtype, ChannelID);
        }

        public bool IsRemediationCompleted
        {
            get
            {
                return this.GetBooleanValue("IsRemediationCompleted", false);
            }
            set
            {
                this.AddBooleanValue("IsRemediationCompleted", value);
            }
        }

        public bool FatalError
        {
            get
            {
                return this.GetBooleanValue("FatalError", false);
            }
            set
            {
                this.AddBooleanValue("FatalError", value);
            }
        }

        /// <summary>
        /// Stored as a JSON list; the getter decodes the stored string on each read.
        /// </summary>
        public List<FeatureType> UnSecuredFeatures
        {
            get
            {
                return NewtonsoftHelper.DeserializeObject<List<FeatureType>>(this.GetValue("UnSecuredFeatures", ""), true);
            }
            set
            {
                this.AddValue("UnSecuredFeatures", NewtonsoftHelper.SerializesObject(value));
            }
        }

        /// <summary>
        /// Merges the running and completed cases: taskCompleted false gives Running/Pending, and
        /// true gives Completed/Succeeded. Progress is sent as given either way.
        /// </summary>
        public void SendSecureNowMessagePacket(string jidMsg, string progress, RemediationCommand command, bool taskCompleted)
        {
            this.ResetVals();
            this.IsRemediationCompleted = false;
            this.Priority = Protocol.Priority.High;
           
            this.Progress = progress;
            this.DisplayMessage = ResourceMgr.Instance.GetStringValue(jidMsg, "");
            this.RemediationCommand = command;
            this.RemediationTitle = RemediationUtils.GetRemediationTitle(command, _featureType);
            if (false == taskCompleted)
            {
                this.Status = Protocol.Status.Running;
                this.Result = Protocol.Result.Pending;
            }
            else
            {
                this.Status = Protocol.Status.Completed;
                this.Result = Protocol.Result.Succeeded;
            }
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }

        /// <summary>
        /// Logs the call first, then sends Completed/Failed with IsRemediationCompleted true,
        /// whereas NotifyRemediationFailed sends false. The error text falls back to jidMsg the
        /// same way.
        /// </summary>
        public void SendSecureNowErrorPacket(string jidMsg, RemediationCommand command, bool fatalError = false)
        {
            Logger.Instance.Error($"SendSecureNowErrorPacket {jidMsg} {command} {fatalError}");
            this.ResetVals();
            this.IsRemediationCompleted = true;
            this.FatalError = fatalError;
            this.Priority = Protocol.Priority.High;
            this.Result = Protocol.Result.Failed;

            this.ErrorMessage = ResourceMgr.Instance.GetStringValue(jidMsg, "");
            this.ErrorMessage = string.IsNullOrEmpty(this.ErrorMessage) ? jidMsg : this.ErrorMessage;
            this.RemediationCommand = command;
            this.RemediationTitle = RemediationUtils.GetRemediationTitle(command, _featureType);
            this.Status = Protocol.Status.Completed;
            this.Result = Protocol.Result.Failed;
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }

        /// <summary>
        /// Final summary message. RemediationCommand is Invalid and the title is computed for that
        /// command. failed true gives Failed, otherwise Succeeded.
        /// </summary>
        public void NotifySecureNowCompleted(string jidMsg, string progress, bool failed)
        {
            Logger.Instance.Trace($"NotifySecureNowCompleted {jidMsg} {progress} {failed}");
            this.ResetVals();
            this.IsRemediationCompleted = true;

            this.Priority = Protocol.Priority.High;
            this.Progress = progress;
            this.DisplayMessage = ResourceMgr.Instance.GetStringValue(jidMsg, "");
            this.RemediationCommand = RemediationCommand.Invalid;
            // Reads the property assigned on the line above rather than a parameter, so this line
            // depends on that assignment coming first.
            this.RemediationTitle = RemediationUtils.GetRemediationTitle(this.RemediationCommand, _featureType);
            this.Status = Protocol.Status.Completed;
            this.Result = failed ? Protocol.Result.Failed : Protocol.Result.Succeeded;
            this.FeatureType = _featureType;
            WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, this.channelid);
        }
    }
}
