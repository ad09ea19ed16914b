/*
 * Three packet wrappers give typed access to the key/value store inherited from GenericPacket for
 * antivirus scanning. AVScannedItemPacket only reads progress values. AVScanReqResponsePacket is
 * built by constructors that set type, channel, priority and status, plus result and message for
 * errors. AVScanRequestPacket is created or parsed, then filled through setter methods and
 * properties. Each property maps to a fixed key string, so a reader and a writer agree only when
 * they use the same literal, and some properties share keys such as ScanMode and
 * RemediateDetectionIDs.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule
{
	#region AVScannedItemPacket
	public class AVScannedItemPacket : GenericPacket
	{
		#region properties
        /// <summary>
        /// Every getter in this class supplies a default, so a packet missing a key reads as 0, an
        /// empty string or false instead of failing.
        /// </summary>
        public bool KeepAlivePacket
        {
            get { return GetBooleanValue("KeepAlive", false); }
        }
        public string ScanMode
        {
            get { return GetValue("ScanMode", ""); }
        }
        public int MalwaresDetected
		{
			get { return GetIntValue("MalwaresDetected", 0); }
		}

		public int ItemType
		{
			get { return GetIntValue("ItemType", 0); }
		}

		public int ScanStatus
		{
			get { return GetIntValue("ScanStatus", 0); }
		}

		public int CleanedCount
		{
			// The key strings differ from the property names: CleanedCount reads CleanedCnt and
			// TimeElapsedSeconds reads ScanTimeElapsed. Renaming a property therefore leaves the
			// wire key unchanged.
			get { return GetIntValue("CleanedCnt", 0); }
		}

		public int ScannedCount
		{
			get { return GetIntValue("ScannedCnt", 0); }
		}

		public int QuarantinedCount
		{
			get { return GetIntValue("QuarantinedCnt", 0); }
		}

		public int DetectedCount
		{
			get { return GetIntValue("DeletedCnt", 0); }
		}

		public int SuspciousCount
		{
			get { return GetIntValue("SuspciousCnt", 0); }
		}

		public string ItemPath
		{
			get { return GetValue("ItemPath", ""); }
		}

		public string ScanDisplayMessage
		{
			get { return GetValue("ScanDisplayMessage", ""); }
		}

		public int FileWorkerCompleted
		{
			get { return GetIntValue("FileWorkerCompleted", 0); }
		}

		public int FileWorkerFileCount
		{
			get { return GetIntValue("FileWorkerFileCnt", 0); }
		}

		public int TimeElapsedSeconds
		{
			get { return GetIntValue("ScanTimeElapsed", 0); }
		}

		public int ProgressInt
		{
			get { return GetIntValue("Progress", 0); }
		}

        public bool RemediateScan
        {
            get { return GetBooleanValue("RemediateScan", false); }
        }
		#endregion
        
    }
	#endregion

	#region AVScanReqResponsePacket

	public class AVScanReqResponsePacket : GenericPacket
	{
		#region Ctors
		public AVScanReqResponsePacket()
		{
			// This constructor sets no type, subtype or channel. It writes priority through
			// AddValue under Protocol.Priority.Type rather than through the Priority property the
			// other constructors use.
			AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            Status = Protocol.Status.Completed;
		}

        public AVScanReqResponsePacket(string channelid)
        {
            Set(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeScannerResponse, channelid);
            Priority = Protocol.Priority.High;
            Status = Protocol.Status.Completed;
        }

        public AVScanReqResponsePacket(string channelid, string error)
        {
            Set(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeScannerResponse, channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;
        }
        public AVScanReqResponsePacket(GenericPacket requestPacket, string error)
        {
            // Copies every value of the request first, so that Set and the assignments below are
            // applied after the request's values. The response then ends with its own subtype,
            // channel, priority, result, error and status. A null requestPacket throws here.
            SetAllValues(requestPacket.GetAllValues());
            Set(Protocol.AVScanner.ODType, Protocol.AVScanner.SubTypeScannerResponse, requestPacket.channelid);
            Priority = Protocol.Priority.High;
            Result = Protocol.Result.Failed;
            ErrorMessage = error;
            Status = Protocol.Status.Completed;
        }

		#endregion

		#region Properties
		public string RunningScanMode
		{
			// Passes the raw stored text to AVUtils.ScanModeAsText, while RunningScanModeEnum
			// below parses the same key as a number.
			get { return AVUtils.ScanModeAsText(GetValue("runningScanMode", ""), false); }
		}

        public AVUtils.ScanMode RunningScanModeEnum
        {
            get {
                try
                {
                    // An absent key yields an empty string, which Convert.ToInt32 rejects. That
                    // and any other parse failure are caught and reported as scanModeUnknown, so 3
                    // gives (ScanMode)3 while an empty string or abc gives scanModeUnknown.
                    return (AVUtils.ScanMode)Convert.ToInt32(GetValue("runningScanMode", ""));
                }
                catch
                {
                    return AVUtils.ScanMode.scanModeUnknown;
                }
            }
        }
		public AVUtils.ScanStatus GetScanStatus
		{
			get { return (AVUtils.ScanStatus)GetIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusUnknown); }
		}

		public Boolean ScannerInitializing
		{
			get { return GetBooleanValue("ScannerInitializing", false); }
			set { AddBooleanValue("ScannerInitializing", value); }
		}

        public Boolean InitialSignaturesNotReady
        {
            get { return GetBooleanValue("InitialSignaturesNotReady", false); }
            set { AddBooleanValue("InitialSignaturesNotReady", value); }
        }
		
		////returns the Scan Request header (the scan formatted name which is displayed to the user)
		public string ScanRequestedHeader
		{
			get { return GetValue("ScanRequestedHeader", ""); }
		}

		public List<string> GetScanPaths()
		{
			// A missing or empty ScanPaths value returns a new empty list instead of calling the
			// deserializer, so callers need no null check for that case.
			String paths = GetValue("ScanPaths", "");
			if (!String.IsNullOrEmpty(paths))
				return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<string>>(paths, true);
			else
                return new List<string>();
		}

		public string ScanName
		{
			get { return GetValue("ScanName", ""); }
			set { AddValue("ScanName", value); }
		}

        public Boolean RequestedScanNoLongerRunning
        {
            get { return GetBooleanValue("RequestedScanNoLongerRunning", false); }
        }
        #endregion

       
    }
    #endregion

    #region AVScanRequestPacket

    public class AVScanRequestPacket : GenericPacket
	{
		#region ctors
		/// <summary>
		/// The packet is constructed, then GetPacket parses data into it, and only then is
		/// ScanRequestedBy set, so parsing cannot replace the caller's value.
		/// </summary>
		public static AVScanRequestPacket GetRequestPacket(String data, string requestedBy)
		{
			AVScanRequestPacket reqPacket = new AVScanRequestPacket();
			reqPacket.GetPacket(data);
			reqPacket.ScanRequestedBy = requestedBy;
			return reqPacket;			
		}

		public AVScanRequestPacket()
		{
			// Sets type and subtype directly and assigns no channel; only the channel constructor
			// below calls SetInvokerPID.
			type = Protocol.ControlCenter.Type;
            subtype = Protocol.ControlCenter.AVScanRequest;
            Priority = Protocol.Priority.High;
        }

        public AVScanRequestPacket(string channelid)
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.AVScanRequest, channelid);
            SetInvokerPID();
            Priority = Protocol.Priority.High;
        }	
        #endregion

        #region OLD_UI
		////this function lets the AV SPE know that the Full Scan is to be performed.
		public bool SetFullScanMode()
        {
            // Each Set...Mode method writes the same ScanMode key that the ScanMode property reads
            // back, stores the enum as its integer value and returns AddIntValue's result.
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeFullScan);
        }

        ////this function lets the AV SPE know that the System Scan is to be performed.      
        public bool SetSystemScanMode()
        {           
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeSystemScan);
        }

        ////this function lets the AV SPE know that the Quick Scan is to be performed.
        public bool SetQuickScanV2Mode()
        {
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeQuickV2);
        }

        ////this function lets the AV SPE know that the Learning Scan is to be performed.
        public bool SetLearningScanMode()
        {
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeLearningScan);
        }

        ////this function lets the AV SPE know that the Custom Scan is to be performed.
        public bool SetCustomScanMode()
        {
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeCustomScan);
        }

        ////this function lets the AV SPE know that the Shell Scan is to be performed.
        public bool SetShellScanMode()
        {
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeShellScan);
        }

        ////this function lets the AV SPE know that a Scheduled Scan is to be performed.
        public bool SetScheduledScanMode()
        {            
            return AddIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeScheduledScan);
        }
        #endregion

        public AVUtils.ScanMode ScanMode
		{
			// An absent ScanMode reads as scanModeUnknown, and a stored integer is cast without a
			// range check.
			get { return (AVUtils.ScanMode)GetIntValue("ScanMode", (int)AVUtils.ScanMode.scanModeUnknown); }
		}

		
		public AVUtils.ScanStatus ScanStatus
		{
			get { return (AVUtils.ScanStatus)GetIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusUnknown); }
		}
        
        public bool RequestVeryLowScanCPULoad(bool val)
        {
            // Stores the flag under the key named by Protocol.AVScanner.RequestVeryLowScanCPULoad
            // rather than a literal, and this class has no matching getter.
            return AddBooleanValue(Protocol.AVScanner.RequestVeryLowScanCPULoad, val);
        }
        public Boolean HiddenScan
		{
			get { return GetBooleanValue("HiddenScan", false); }
			set { AddBooleanValue("HiddenScan", value); }
		}

        public Boolean RequestedByServerCommand
        {
            get { return GetBooleanValue("RequestedByServerCommand", false); }
            set { AddBooleanValue("RequestedByServerCommand", value); }
        }

        ////use to set the paths that must be scanned in case CustomScanMode or ShellScanMode were selected
        public Boolean SetScanPaths(List<String> paths)
		{
            return AddValue("ScanPaths",Jalvivik.Common.NewtonsoftHelper.SerializesObject(paths));          
		}

        public Boolean SetRemediateIDs(List<String> IDs)
        {
            // The IDs are serialized to JSON under RemediateDetectionIDs, and any non-empty value
            // there makes RemediateScan return true.
            return AddValue("RemediateDetectionIDs", Jalvivik.Common.NewtonsoftHelper.SerializesObject(IDs));
        }

        public List<string> GetRemediateIDs()
        {
            // Unlike GetScanPaths, this passes the raw value, empty string included, straight to
            // the deserializer, so the result for an unset key depends on NewtonsoftHelper.
            var arr = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<string>>(GetValue("RemediateDetectionIDs", ""), true);
            return arr;
        }

        public List<string> GetScanPaths()
        {
            String paths = GetValue("ScanPaths", "");
            if (!String.IsNullOrEmpty(paths))
                return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<List<string>>(paths, true);
            else
                return new List<string>();
        }

        public String ScanName
        {
            get { return GetValue("ScanName", ""); }
            set { AddValue("ScanName", value); }
        }

        public String TaskID
        {
            get { return GetValue("TaskID", ""); }
            set { AddValue("TaskID", value); }
        }

        public bool RemediateScan
        {
            // True whenever RemediateDetectionIDs holds non-empty text, whatever its content;
            // AVScannedItemPacket.RemediateScan instead reads a boolean RemediateScan key.
            get { var v = GetValue("RemediateDetectionIDs", ""); return (!string.IsNullOrEmpty(v)); }
        }

        public Boolean HookToExistingScanOnly
        {
            // Write-only: this class offers no getter for HookToExistingScanOnly.
            set { AddBooleanValue("HookToExistingScanOnly", value); }
        }

        public bool SetImportQuarantineScan()
        {
            // Only ever writes true; nothing here clears the flag.
            return AddBooleanValue("ImportQuarantineScan", true);
       }
    }
    #endregion
}
