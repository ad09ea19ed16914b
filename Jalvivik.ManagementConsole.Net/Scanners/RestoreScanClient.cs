/*
 * Restores backed-up items and reports progress as ScanEvents. The constructor builds a
 * post-infection restore request from the chosen items and output folder, and ScanRequestData
 * serialises it unchanged. InterpretData parses each response into one of these: keep-alive,
 * running text or progress data, a completion result, a switch to another running restore's
 * channel, show-yourself, or Ignore. After a switch, ScanChannelId returns the other channel while
 * OriginalScanChannelId keeps the fixed restore request channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Restore;
using Feature = Jalvivik.ObjectModule.Net.FeatureType;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ManagementConsole.Net.Scanners
{
	public class RestoreScanClient : WcfScanClient
	{
		public static readonly string MSG_TYPE_RESTORE_TEXT = "msg_type_restoreText";
		public static readonly string DATAKEY_RESTORE_COMPLETED_FILES = "datakey_restoreCompletedFiles";
		public static readonly string DATAKEY_RESTORE_COMPLETED_SIZE = "datakey_restoreCompletedSize";

		/// <summary>
		/// One response object is reused for every InterpretData call and reset before each parse.
		/// </summary>
		private readonly BackupResponsePacket _restoreResponse = new BackupResponsePacket();
		/// <summary>
		/// Null until a completed-with-failure response names another channel; after that it
		/// overrides the fixed request channel in ScanChannelId.
		/// </summary>
		private string AnotherScanChannelID;

		public override string ScanChannelId
		{
			get { return !string.IsNullOrEmpty(this.AnotherScanChannelID) ? this.AnotherScanChannelID : Jalvivik.ObjectModule.Protocol.Restore.RestoreRequestChannelID; }
		}

		public override string OriginalScanChannelId
		{
			get { return Jalvivik.ObjectModule.Protocol.Restore.RestoreRequestChannelID; }
		}

        private readonly RestoreRequestPacket _request;
        private readonly FeatureType _featureType; 
        
        
		public RestoreScanClient(IEnumerable<RestoreItem> restoreItems, string outputPath)
		{
			var packet = new RestoreRequestPacket();
			// The items are enumerated once through ToArray to build the policies, and the output
			// path becomes their restore destination.
			RestorePolicy policy = RestoreRequestPacket.GetRestorePolicies(restoreItems.ToArray());
			policy.RestoreDestination = outputPath;
			packet.SetRestorePolicies(policy);
			packet.RestoreType = RestoreType.PostInfection;
			packet.ScanFeatureType = ExManagementConsoleServices.GetFeatureType(FeatureType.RestoreFeature);
            
			this._request = packet;
			// The feature type is cached from the built request so ScanFeatureType returns this
			// resolved value.
			this._featureType = this._request.ScanFeatureType;
		}

		protected override FeatureType ScanFeatureType
		{
			get { return this._featureType; }
		}

		protected override string ScanRequestData
		{
			// The channel id is not rewritten here, so the request is serialised the same way even
			// after AnotherScanChannelID is set.
			get { return this._request.ToJson(); }
		}

		protected override IEnumerable<ScanEvent> InterpretData(string data)
		{
			var eventRet = new List<ScanEvent>();
			try
			{
				this._restoreResponse.Reset();
				this._restoreResponse.GetPacket(data);

				var message = this._restoreResponse.DisplayMessage;
				var errorMessage = this._restoreResponse.ErrorMessage;
				var totalFiles = this._restoreResponse.TotalFiles;
				var totalSize = this._restoreResponse.TotalSize;
				var completedFiles = this._restoreResponse.CompletedFiles;
				var completedSize = this._restoreResponse.CompletedSize;
				var failedFiles = this._restoreResponse.FailedFiles;
				var timeElapsedSec = this._restoreResponse.ScanTimeElapsed;
				var isEvent = this._restoreResponse.IsEvent;

				int? currentPercentage = null;
				int currentPercentageVal;
				// Example: "80%" becomes 80. An unparsable value leaves the percentage null.
				if (int.TryParse(this._restoreResponse.Progress.Replace("%", string.Empty),
					out currentPercentageVal))
				{
					currentPercentage = currentPercentageVal;
				}

				// The same dictionary instance is attached to whichever progress, success or
				// plain-failure event gets built.
				var additionalData = new Dictionary<string, object>
                    {
                        {DATAKEY_RESTORE_COMPLETED_FILES, completedFiles},
                        {DATAKEY_RESTORE_COMPLETED_SIZE, completedSize},
                    };



				// Keep-alive is checked first and excludes every other branch.
				if (this._restoreResponse.subtype==Jalvivik.ObjectModule.Protocol.Restore.SubTypeKeepAlive) {

					eventRet.Add(new ScanEvent { EventType = ScanEventType.KeepAlive });

				} else if (this._restoreResponse.Status == Status.Running)
				{
					// Running packets flagged as events become text messages. An elapsed time of 0
					// is sent as null so that no time is shown.
					if (isEvent)
					{
						eventRet.Add(new ScanEvent
						{
							EventType = ScanEventType.Message,
							MessageType = MSG_TYPE_RESTORE_TEXT,
							Message = message,
							TimeElapsedInSeconds =
								timeElapsedSec == 0 ? (long?) null : timeElapsedSec
						});
					}
					else
					{
						eventRet.Add(new ScanEvent
						{
							EventType = ScanEventType.Data,
							Status = ScanStatus.Running,
							Message = message,
							ScanPercentage = currentPercentage,
							TimeElapsedInSeconds =
								timeElapsedSec,
							Data = additionalData
						});
					}
				}
				else if (this._restoreResponse.Status == Status.Completed)
				{
					if (this._restoreResponse.Result == Result.Succeeded)
					{
						eventRet.Add(new ScanEvent
						{
							EventType = ScanEventType.Status,
							Status = ScanStatus.Completed,
							Result = ScanResult.Success,
							Message = message,
							ScanPercentage = currentPercentage,
							TimeElapsedInSeconds =
								timeElapsedSec,
							Data = additionalData
						});
					}
					else
					{
						// Another restore already running: the client switches to its channel and
						// reports a recoverable failure. In that case the message goes in a
						// separate event, not on the status event.
						if (!string.IsNullOrEmpty(this._restoreResponse.OtherChannelID))
                        {
							this.AnotherScanRunning = true;
							this.AnotherScanChannelID = this._restoreResponse.OtherChannelID;
							eventRet.Add(new ScanEvent { EventType = ScanEventType.Message, MessageType = MSG_TYPE_ANOTHER_SCAN, Message = errorMessage });
							eventRet.Add(new ScanEvent
							{
								EventType = ScanEventType.Status,
								Status = ScanStatus.Completed,
								Result = ScanResult.Failure,
								TryToRecoverFromFailure = true
							});
						}
                        else
                        {

							eventRet.Add(new ScanEvent
							{
								EventType = ScanEventType.Status,
								Status = ScanStatus.Completed,
								Result = ScanResult.Failure,
								Message = errorMessage,
								ScanPercentage = currentPercentage,
								TimeElapsedInSeconds =
									timeElapsedSec,
								Data = additionalData
							});
						}
					}
				}
				else if (this._restoreResponse.IsSubTypeOf(ControlCenter.SubTypeShowYourSelf))
				{
					eventRet.Add(new ScanEvent { EventType = ScanEventType.Message, MessageType = MSG_TYPE_ACTIVATE});
				}
				else
				{
					eventRet.Add(new ScanEvent { EventType = ScanEventType.Ignore });
				}
			}
			catch (Exception ex)
			{
				// A failure is logged and an Ignore event is appended after any events already
				// added.
				Logger.Instance.Error("Restore onNewQueueObject Error - " + ex.Message);
				eventRet.Add(new ScanEvent { EventType = ScanEventType.Ignore });
			}
			return eventRet;
		}
	}
}
