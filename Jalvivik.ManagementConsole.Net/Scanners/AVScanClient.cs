/*
 * Turns each text packet from the antivirus scanner into a list of ScanEvent values, and builds
 * the request that starts the scan. The constructor keeps the request packet and its channel id.
 * With hook set, that same id is treated as the id of a scan that is already running.
 * ScanChannelId prefers the id of another running scan over the generated one, and ScanRequestData
 * writes that choice back into the request before serialising it. InterpretData reuses one packet
 * object and branches on subtype: keep-alive, show-yourself, scanner response, scanned-item
 * progress, malware detection and conclude-scan. State carried from one call to the next is the
 * last scan description, the channel of a hooked scan, the latest malware count and the report id.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.AVPackets;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ManagementConsole.Net.Scanners
{
	/// <summary>
	/// The Av Scan Client
	/// </summary>
	public class AVScanClient : WcfScanClient
	{

		/// <summary>
		/// Message-type constants are placed in ScanEvent.MessageType and data-key constants become
		/// keys of ScanEvent.Data in InterpretData, so a reader of those events has to match these
		/// exact string values.
		/// </summary>
		public static readonly string MSG_TYPE_SCAN_CPU_LOAD = "msg_type_cpuLoad";
		public static readonly string MSG_TYPE_ENGINE_INITIALIZING = "msg_type_engineInitializing";
		public static readonly string MSG_TYPE_SCAN_DESCRIPTION = "msg_type_scanDescription";
		public static readonly string MSG_TYPE_ITEM_INFECTED = "msg_type_item_infected";
		public static readonly string DATAKEY_SHUTOWN_WHEN_COMPLETE = "datakey_shutdown_when_copmlete";
		public static readonly string DATAKEY_SCAN_CPU_LOAD = "datakey_scanCpuLoad";
		public static readonly string DATAKEY_ANOTHER_SCAN_MODE = "datakey_anotherScanMode";
		public static readonly string DATAKEY_ANOTHER_SCAN_MODE_ENUM = "datakey_anotherScanMode_enum";
		public static readonly string DATAKEY_ANOTHER_SCAN_PATHS = "datakey_anotherScanPaths";
		public static readonly string DATAKEY_REBOOTREQUIRED = "datakey_rebootRequired";
		public static readonly string DATAKEY_AUTO_SHUTDOWN_MESSAGE = "datakey_auto_shutdown_msg";
		public static readonly string DATAKEY_SCAN_DESC = "datakey_scanDesc";
		public static readonly string DATAKEY_MANUAL_CLEANUP = "datakey_manual_cleanup";
		public static readonly string DATAKEY_REPORT_ONLY_COUNT = "datakey_report_only_count";
		public static readonly string DATAKEY_TOTAL_STILL_INFECTED_COUNT = "datakey_total_still_infected_count";
		public static readonly string DATAKEY_REMEDIATESCAN = "datakey_remediatescan";
		public static readonly string DATAKEY_CONCLUDESCAN_PACKET = "datakey_concludescan_packet";

		/// <summary>
		/// Kept for the client's lifetime; its channelid is overwritten each time ScanRequestData
		/// is read.
		/// </summary>
		private readonly AVScanRequestPacket _requestPacket;
		/// <summary>
		/// Starts empty, so the first non-empty description from an on-demand response raises a
		/// description event and later identical ones do not.
		/// </summary>
		private string scanTypeDescription = string.Empty;
		/// <summary>
		/// Null or empty means no other scan is hooked; once set, it overrides GeneratedChannelID
		/// in ScanChannelId.
		/// </summary>
		private string AnotherScanChannelID;
		/// <summary>
		/// Fixed at construction from the request, and returned by OriginalScanChannelId even after
		/// the client hooks to another channel.
		/// </summary>
		private readonly string GeneratedChannelID;
		private readonly bool _logCallbackData;
		/// <summary>
		/// One instance is shared by every InterpretData call, so its fields only describe the most
		/// recent packet.
		/// </summary>
		private readonly AVScannedItemPacket _scanPacket = new AVScannedItemPacket();
		private int _malwaresDetected;
		/// <summary>
		/// Stays null until a conclude-scan packet arrives; until then ScanReportId falls back to
		/// ScanChannelId.
		/// </summary>
		private string _scanReportId;

		/// <summary>
		/// Constructor of the AVScanClient.
		/// </summary>
		/// <param name="requestPacket">The request packet.</param>
		/// <param name="hook">Should we hook to other running scans?</param>
		public AVScanClient(AVScanRequestPacket requestPacket, bool hook = false)
		{
			this._requestPacket = requestPacket;
			this.GeneratedChannelID = this._requestPacket.channelid;
            // Hooking at construction points AnotherScanChannelID at the request's own channel, so
            // ScanChannelId still returns that id and AnotherScanRunning is already true before
            // any response arrives.
            if (hook)
            {
				this.AnotherScanRunning = true;
				this.AnotherScanChannelID = this._requestPacket.channelid;
            }
		}

		protected override FeatureType ScanFeatureType
		{
			get { return FeatureType.AntiVirusFeature; }
		}

		public override string ScanChannelId
		{
			// Example: generated id "A" and no hook gives "A"; after a failed response names other
			// channel "B", it gives "B". An empty string counts as unset.
			get { return !string.IsNullOrEmpty(this.AnotherScanChannelID) ? this.AnotherScanChannelID : this.GeneratedChannelID; }
		}

		public string ScanReportId
		{
			// Null-coalescing only, so an empty string set through the setter is returned as is
			// rather than falling back.
			get { return this._scanReportId ?? this.ScanChannelId; }
			set { this._scanReportId = value; }
		}

		public override string OriginalScanChannelId
		{
			get { return this.GeneratedChannelID; }
		}

		protected override string ScanRequestData
		{
			get
			{
				// The read has a side effect: it copies the effective channel id into the request,
				// so after a hook the serialised request targets the other scan's channel.
				this._requestPacket.channelid = this.ScanChannelId;
				return this._requestPacket.ToJson();
			}
		}

		protected override IEnumerable<ScanEvent> InterpretData(string data)
		{

            // Events are collected here and returned as a whole. If an exception is thrown
            // partway, the events added so far are still returned.
            List<ScanEvent> scanEventArray = new List<ScanEvent>();
			// Set only when a failure is caused by another running scan or by the engine still
			// initializing. It becomes TryToRecoverFromFailure on the failure status event.
			bool waitingForOtherScanToReport = false;
			try
			{
				// Reset comes before parsing because the packet object is reused from the previous
				// call.
				this._scanPacket.Reset();
				this._scanPacket.GetPacket(data);
				if (this._logCallbackData)
				{
					Logger.Instance.Trace("Recieved: " + data);
				}
                // Subtypes are tested in order and only the first match is handled; a packet
                // matching none of them yields an empty list.
                if (this._scanPacket.IsSubTypeOf(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeKeepAlive))
                {

					scanEventArray.Add(new ScanEvent {EventType = ScanEventType.KeepAlive});
				}
                
				else if (this._scanPacket.IsSubTypeOf(Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypeShowYourSelf))
				{
					scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Message, MessageType = MSG_TYPE_ACTIVATE });
				}
                
				else if (this._scanPacket.IsSubTypeOf(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeScannerResponse))
				{
					Logger.Instance.Trace("This is a scanner response packet: " + data);
					// A scanner response is parsed a second time into its own packet type, which
					// exposes the result, status and other-channel fields used below.
					AVScanReqResponsePacket avScanRequestResponsePacket = new AVScanReqResponsePacket();
					avScanRequestResponsePacket.GetPacket(data);

					// Only on-demand responses are checked for a description. Any exception while
					// reading it is swallowed, which skips only the description event.
					if (avScanRequestResponsePacket.type == AVScanner.ODType) { //Get scan type
						try {
						String remDrvScanDescription = avScanRequestResponsePacket.GetValue(AVScanner.RemovableDriveScanDescription, "");
						if (!string.IsNullOrEmpty(remDrvScanDescription) && remDrvScanDescription != this.scanTypeDescription) {
							this.scanTypeDescription = remDrvScanDescription;
							scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Message, MessageType = AVScanClient.MSG_TYPE_SCAN_DESCRIPTION, Data = new Dictionary<string, object> { { AVScanClient.DATAKEY_SCAN_DESC, this.scanTypeDescription } } });
							}
						} catch {
					}
				}

					if (avScanRequestResponsePacket.Result == Result.Failed)
					{
						string errorMessage = avScanRequestResponsePacket.ErrorMessage;
						Logger.Instance.Error("Scan responded with failure: " + errorMessage);

						// Three failure causes are told apart, in this order: signatures not
						// ready, another scan running (a non-empty OtherChannelID), and engine
						// initializing. Anything else is a plain failure.
						if (avScanRequestResponsePacket.InitialSignaturesNotReady)
                        {
							Logger.Instance.Warn("Initial Signatures are not ready.");
                        }
						else if (!string.IsNullOrEmpty(avScanRequestResponsePacket.OtherChannelID))
						{
							Logger.Instance.Warn("Should hook to other running scan on channel: " + avScanRequestResponsePacket.OtherChannelID);
							if (avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusPaused)
							{
								Logger.Instance.Warn("Hooked Scan is paused.");
							}
							if (avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusSnoozed)
							{
								Logger.Instance.Warn("Hooked Scan is suspended.");
							}
							// Switching to the other channel changes ScanChannelId from here on.
							// Paused is true for both paused and snoozed; the suspended flag is
							// true only for snoozed.
							this.AnotherScanRunning = true;
							this.AnotherScanRunningPaused = avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusPaused || avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusSnoozed;
							this.AnotherScanRunningPaused_Suspended = avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusSnoozed;
							this.AnotherScanChannelID = avScanRequestResponsePacket.OtherChannelID;
							scanEventArray.Add(new ScanEvent
							{
								EventType = ScanEventType.Message,
								MessageType = MSG_TYPE_ANOTHER_SCAN,
								Message = errorMessage,
								Data = new Dictionary<string, object> {
									{ DATAKEY_ANOTHER_SCAN_MODE, avScanRequestResponsePacket.RunningScanMode },
									{ DATAKEY_ANOTHER_SCAN_MODE_ENUM, avScanRequestResponsePacket.RunningScanModeEnum },
									{ DATAKEY_ANOTHER_SCAN_PAUSED, avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusPaused || avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusSnoozed },
									{ BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED, avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusSnoozed },
									{ DATAKEY_SHUTOWN_WHEN_COMPLETE, avScanRequestResponsePacket.IsShutdownWhenComplete },
									{ DATAKEY_ANOTHER_SCAN_PATHS, avScanRequestResponsePacket.GetScanPaths() }
								}
							});
							if (!string.IsNullOrEmpty(avScanRequestResponsePacket.Progress))
							{
								try
								{
									// Example: "37" sets CurrentPercentage to 37. A non-numeric
									// value throws, the exception is ignored, and the previous
									// percentage is kept.
									this.CurrentPercentage = int.Parse(avScanRequestResponsePacket.Progress);
								}
								catch
								{
								}
							}
							waitingForOtherScanToReport = true;
						}else if (avScanRequestResponsePacket.ScannerInitializing) {
							Logger.Instance.Warn("Engine is still Initializing.");
							this.EngineInitializing = true;
							scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Message, MessageType = AVScanClient.MSG_TYPE_ENGINE_INITIALIZING, Message = errorMessage });
							waitingForOtherScanToReport = true;
						}
                        else
                        {
							Logger.Instance.Error("Will assign scan as failed.");
                        }
						// Every failed response ends in a Completed/Failure status, including the
						// hook and initializing cases. TryToRecoverFromFailure is true only in
						// those two cases and false for signatures-not-ready and other failures.
						scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Completed, Result = ScanResult.Failure, TryToRecoverFromFailure = waitingForOtherScanToReport, Message = errorMessage });
					}
					else
					{
						// Only running, paused and snoozed statuses produce an event; snoozed maps
						// to Paused plus the suspended flag. Any other status in a successful
						// response adds nothing.
						if (avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusRunning)
						{
							scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Running });
						}else if (avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusPaused)
						{
							scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Paused });
						}else if (avScanRequestResponsePacket.GetScanStatus == AVUtils.ScanStatus.scanStatusSnoozed)
                        {
							scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Paused ,Data = new Dictionary<string, object> {
									{ BaseScanClient.DATAKEY_ANOTHER_SCAN_PAUSED_SUSPENDED, true }
								}});
						}
					}
				}
				else if (this._scanPacket.IsSubTypeOf(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeScanedItemPacket))
				{
					int currentPercentage;
					// TryParse sets the out value to 0 when parsing fails, so an empty or
					// malformed Progress reports 0 percent.
					int.TryParse(this._scanPacket.Progress, out currentPercentage);
					this._malwaresDetected = this._scanPacket.MalwaresDetected;

						// The message falls back to the scanned item's path when the packet has no
						// display text.
						scanEventArray.Add(new ScanEvent {EventType = ScanEventType.Data, ScanPercentage = currentPercentage, Message = !string.IsNullOrEmpty(this._scanPacket.ScanDisplayMessage) ? this._scanPacket.ScanDisplayMessage : this._scanPacket.ItemPath, ItemsScanned = this._scanPacket.ScannedCount, ItemsDetected = this._malwaresDetected, TimeElapsedInSeconds = this._scanPacket.TimeElapsedSeconds, Data = new Dictionary<string, object> { { AVScanClient.DATAKEY_REMEDIATESCAN, this._scanPacket.RemediateScan }} });
				}
                else if (this._scanPacket.IsSubTypeOf(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeMalwareDetectPacket))
                {
					Logger.Instance.Warn("This is a malware detected packet.");
					AVMalwareDetectPacket avmalDetectPacket = new AVMalwareDetectPacket();
					avmalDetectPacket.GetPacket(data);
					// Detections whose item is no longer infected are only logged; only a
					// still-infected item produces an event.
					if (avmalDetectPacket.ItemStillInfected)
					{
						scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Message,MessageType = AVScanClient.MSG_TYPE_ITEM_INFECTED });
					}

				}
                else if (this._scanPacket.IsSubTypeOf(Jalvivik.ObjectModule.Protocol.AVScanner.SubTypeConcludeScanPacket))
                {
					AVConcludeScanPacket avscanComplete = AVConcludeScanPacket.GetPacketEx(data);

					// A remediation scan that names a source scan reports under that source id.
					// Any other conclusion reports under the packet's own channelid.
					if (avscanComplete.RemediateScan && !String.IsNullOrEmpty(avscanComplete.SourceScanID)){
						Logger.Instance.Warn("This is remedation scan result, switching channelid from " + this.ScanChannelId + " to " + avscanComplete.SourceScanID);
						this.ScanReportId = avscanComplete.SourceScanID;
                    }else { 
						this.ScanReportId = avscanComplete.channelid;
					}

					Logger.Instance.Trace("Received SubTypeConcludeScanPacket. Content: " + data );
					int currentPercentage;
					int.TryParse(avscanComplete.Progress, out currentPercentage);
					// This final counts Data event goes into the list ahead of the Completed
					// status event.
					scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Data, ScanPercentage = currentPercentage, ItemsScanned = avscanComplete.ScannedCount, ItemsDetected = avscanComplete.MalwaresDetected ,ItemsStillInfected = avscanComplete.TotalStillInfected});
					if (avscanComplete.Result == Result.Succeeded)
					{
						Logger.Instance.Trace("Scan completed successfully: " + avscanComplete.DisplayMessage);
						String autoShutdownMsg = null;
                        try
                        {
							// If reading the value throws, autoShutdownMsg stays null and
							// completion is still reported as success.
							autoShutdownMsg = avscanComplete.GetValue("AutoShutdownMsg", "");
                        }
                        catch
                        {
							Logger.Instance.Warn("Could not get auto-shutdown message");
                        }
						// The whole conclude packet goes into Data only for remediation scans;
						// otherwise that key holds null.
						scanEventArray.Add(new ScanEvent { EventType = ScanEventType.Status, Status = ScanStatus.Completed, Result = ScanResult.Success, Message = avscanComplete.DisplayMessage, ItemsDetected = avscanComplete.MalwaresDetected, TimeElapsedInSeconds = avscanComplete.TimeElapsedSeconds, Data = new Dictionary<string, object> { { DATAKEY_REBOOTREQUIRED, avscanComplete.RebootRequired }, { DATAKEY_AUTO_SHUTDOWN_MESSAGE, autoShutdownMsg }, { DATAKEY_MANUAL_CLEANUP, avscanComplete.ManualCleanupRequiredCount}, {DATAKEY_REPORT_ONLY_COUNT, avscanComplete.DetectionActionReportOnlyCount}, {DATAKEY_TOTAL_STILL_INFECTED_COUNT, avscanComplete.TotalStillInfected}, {DATAKEY_REMEDIATESCAN,  avscanComplete.RemediateScan} , {DATAKEY_CONCLUDESCAN_PACKET, avscanComplete.RemediateScan ? avscanComplete : null } } });
					}
                    else
                    {
                        Logger.Instance.Error("Scan Failed: " + avscanComplete.ErrorMessage);
						// An aborted scan status gives ScanResult.Aborted and every other failure
						// gives Failure. Unlike the success event, this Data has no auto-shutdown
						// message key.
						scanEventArray.Add(new ScanEvent {EventType=ScanEventType.Status, Status=ScanStatus.Completed, Result =  avscanComplete.ScanStatus == AVUtils.ScanStatus.scanStatusAborted? ScanResult.Aborted: ScanResult.Failure, Message=avscanComplete.ErrorMessage, ItemsDetected = avscanComplete.MalwaresDetected, TimeElapsedInSeconds = avscanComplete.TimeElapsedSeconds, Data = new Dictionary<string, object> { { DATAKEY_REBOOTREQUIRED, avscanComplete.RebootRequired }, { DATAKEY_MANUAL_CLEANUP, avscanComplete.ManualCleanupRequiredCount }, { DATAKEY_REPORT_ONLY_COUNT, avscanComplete.DetectionActionReportOnlyCount }, { DATAKEY_TOTAL_STILL_INFECTED_COUNT, avscanComplete.TotalStillInfected }, { DATAKEY_REMEDIATESCAN, avscanComplete.RemediateScan }, { DATAKEY_CONCLUDESCAN_PACKET, avscanComplete.RemediateScan ? avscanComplete : null } } });
					}
				}
			}
			catch (Exception ex)
			{
				// Parse and conversion errors are logged rather than thrown, and whatever events
				// were already added are returned.
				Logger.Instance.Error("onNewQueueObject Error - " + ex.Message);
				return scanEventArray;
			}
			return scanEventArray;
		}

	}
}
