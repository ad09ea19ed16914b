using System;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
	/// <summary>
	/// Packet carrying the results of a concluded scan.
	/// </summary>
	public class AVConcludeScanPacket : GenericPacket
	{
		#region GetPacket
				/// <summary>
		/// Static method to create AVConcludeScanPacket, if create fails return an empty AVConcludeScanPacket
		/// </summary>
		/// <param name="json"></param>
		/// <returns></returns>
		public static AVConcludeScanPacket GetPacketEx(string json)
		{
			// Any failure while parsing is swallowed, so callers always get a packet back; an
			// empty packet reads every property as its default (0, false or "").
			try
			{
				AVConcludeScanPacket packet = new AVConcludeScanPacket();
				packet.GetPacket(json);
				return packet;
			}
			catch {}
			return new AVConcludeScanPacket();
		}
		#endregion

		#region Public Properties
        /// <summary>
        /// True if packet contains a KeepAlive packet
        /// </summary>
        public bool KeepAlivePacket { get { return base.GetBooleanValue("KeepAlive", false); } }
        /// <summary>
        /// Scan Mode - Quick, Full, AutoScan, FileScan, BeatScan
        /// </summary>
        public string ScanMode { get { return base.GetValue("ScanMode", ""); } }
        /// <summary>
        /// Reads the same "ScanMode" key as ScanMode, but as an int cast to the enum. A missing key
        /// gives the enum member whose value is 0.
        /// </summary>
        public AVUtils.ScanMode _ScanMode { get { return (AVUtils.ScanMode)base.GetIntValue("ScanMode", 0); } }
        /// <summary>
        /// how many threat detected
        /// </summary>
        public int MalwaresDetected { get { return base.GetIntValue("MalwaresDetected", 0); } }
        /// <summary>
        /// Type of the scanned item
        /// </summary>
        public int ItemType { get { return base.GetIntValue("ItemType", 0); } }
        /// <summary>
        /// How many infected items have been cleaned?
        /// </summary>
        public int CleanedCount { get { return base.GetIntValue("CleanedCnt", 0); } }
        /// <summary>
        /// How many items have been scanned?
        /// </summary>
        public int ScannedCount { get { return base.GetIntValue("ScannedCnt", 0); } }
        /// <summary>
        /// How many infected items have been quarantined
        /// </summary>
        public int QuarantinedCount { get { return base.GetIntValue("QuarantinedCnt", 0); } }
        /// <summary>
        /// How many infected items had been deleted?
        /// </summary>
        public int DetectedCount { get { return base.GetIntValue("DeletedCnt", 0); } }
        /// <summary>
        /// How many suspected items have been detected by Heuristics
        /// </summary>
        public int SuspciousCount { get { return base.GetIntValue("SuspciousCnt", 0); } }
        /// <summary>
        /// What item are we scanning?
        /// </summary>
        public string ItemPath { get { return base.GetValue("ItemPath", ""); } }

        /// <summary>
        /// File Worker Threads Completed
        /// </summary>
        public int FileWorkerCompleted { get { return base.GetIntValue("FileWorkerCompleted", 0); } }
        public int FileWorkerFileCount { get { return base.GetIntValue("FileWorkerFileCnt", 0); } }

        /// <summary>
        /// Scan duration in seconds, from the "ScanTimeElapsed" key; 0 when the key is absent.
        /// </summary>
        public int TimeElapsedSeconds { get { return base.GetIntValue("ScanTimeElapsed", 0); } }

		/// <summary>
		/// 0 - 100 int value for progress bar
		/// </summary>
		public int ProgressInt { get { return base.GetIntValue("Progress", 0); } }
		/// <summary>
		/// Scan status
		/// </summary>
		public AVUtils.ScanStatus ScanStatus { get { return (AVUtils.ScanStatus)base.GetIntValue("ScanStatus", 0); } }

        /// <summary>
        /// Both counters read 0 when their keys are absent.
        /// </summary>
        public int ManualCleanupRequiredCount { get { return base.GetIntValue("ManualCleanupRequiredCount", 0); } }
        public int DetectionActionReportOnlyCount { get { return base.GetIntValue("DetectionActionReportOnlyCount", 0); } }
		public string ScanName { get { return base.GetValue("ScanName", ""); } }
		/// <summary>
		/// Stored under "TotalStillInfected". The setter writes back into the packet, so later
		/// reads and TotalResolved see the new value.
		/// </summary>
		public int TotalStillInfected
		{
			get
			{
				return base.GetIntValue("TotalStillInfected", 0);
			}
			set
			{
				AddIntValue("TotalStillInfected", value);
			}
		}
		/// <summary>
		/// Derived, not stored: MalwaresDetected 9 with TotalStillInfected 4 gives 5. Any
		/// "TotalResolved" key in the packet is ignored, and the result is negative if
		/// still-infected exceeds detected.
		/// </summary>
		public int TotalResolved
		{
			get
			{
				return MalwaresDetected - TotalStillInfected;
			}
		}
		/// <summary>
		/// Used to switch the display of the conclude scan a window
		/// </summary>
		public bool RemediateScan { get { return base.GetBooleanValue("RemediateScan", false); } }
		/// <summary>
		/// How many Detected items was this automated scan asking for.
		/// </summary>
		public int RemediateRequestCount { get { return base.GetIntValue("RemediateRequestCount", 0); } }

		/// <summary>
		/// Empty string when the key is absent; IsImportQuarantineScan defaults to false the same
		/// way.
		/// </summary>
		public string SourceScanID { get { return base.GetValue("SourceScanID", ""); } }
		public bool IsImportQuarantineScan { get { return base.GetBooleanValue("ImportQuarantineScan", false); } }

#endregion
	}
}
