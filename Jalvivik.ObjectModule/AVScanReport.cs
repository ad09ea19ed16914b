/*
 * Defines the data types of antivirus scan reports and a generator that rebuilds them from JSON
 * text. AVReportGenerator deserializes each string of its input list through NewtonsoftHelper into
 * ReportLineItemV2, AVScanHistoryItem or AVQuickReportItem. The header and container classes group
 * those lines for scan, ATC and quarantine views. ReportLineItemV2 keeps its scalar fields in a
 * private string dictionary, so its typed properties convert text on every read, and a missing key
 * can surface as a conversion exception.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using System.Windows.Forms;
using System.Management;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Reports;
using System.Linq;

namespace Jalvivik.ObjectModule
{
	#region AVQuickReportItem

	/// <summary>
	/// Holds per-source threat counts with matching description strings. Counts start at 0 and
	/// descriptions at empty, and GenerateQuickReport fills an instance from the first JSON string
	/// it receives.
	/// </summary>
	public class AVQuickReportItem
	{
		#region Members

		int _autoScanThreatsDetected = 0;
		int _onDemandThreatsDetected = 0;
		int _downloadScanThreatsDetected = 0;
        int _appControlThreatsDetected = 0;
        int _malPlgThreatsDetected = 0;

        #endregion

        #region Properties
        public int AutoScanThreatsDetected
		{
			get { return _autoScanThreatsDetected; }
			set { _autoScanThreatsDetected = value; }
		}

		public int OnDemandThreatsDetected
		{
			get { return _onDemandThreatsDetected; }
			set { _onDemandThreatsDetected = value; }
		}

        public int AppControlThreatsDetected
        {
            get { return _appControlThreatsDetected; }
            set { _appControlThreatsDetected = value; }
        }

        public int DownloadScanThreatsDetected
		{
			get { return _downloadScanThreatsDetected; }
			set { _downloadScanThreatsDetected = value; }
		}
        public string AutoScanThreatsDetectedDesc
        {
            get { return _autoScanThreatsDetectedDesc; }
            set { _autoScanThreatsDetectedDesc = value; }
        }

        public string OnDemandThreatsDetectedDesc
        {
            get { return _onDemandThreatsDetectedDesc; }
            set { _onDemandThreatsDetectedDesc = value; }
        }

        public string AppControlThreatsDetectedDesc
        {
            get { return _appControlThreatsDetectedDesc; }
            set { _appControlThreatsDetectedDesc = value; }
        }
        public int MalPlgThreatsDetected
        {
            get { return _malPlgThreatsDetected; }
            set { _malPlgThreatsDetected = value; }
        }

        public string MalPlgThreatsDetectedDesc
        {
            get { return _malPlgThreatsDetectedDesc; }
            set { _malPlgThreatsDetectedDesc = value; }
        }

        public string DownloadScanThreatsDetectedDesc
        {
            get { return _downloadScanThreatsDetectedDesc; }
            set { _downloadScanThreatsDetectedDesc = value; }
        }

        string _autoScanThreatsDetectedDesc = String.Empty;
        string _onDemandThreatsDetectedDesc = String.Empty;
        string _downloadScanThreatsDetectedDesc = String.Empty;
        string _appControlThreatsDetectedDesc = String.Empty;
        string _malPlgThreatsDetectedDesc = String.Empty;
        #endregion
    }


    #endregion	

	#region AVScanReportItem

	public class AVScanReportItem
	{
		#region Fields
        /// <summary>
        /// Unlike the other string fields, _producer and _score start as null, and _threatDateTime
        /// starts as DateTime.MinValue until set.
        /// </summary>
        private string _producer;
        private String _threatLevelDesc = String.Empty;
        private String _threatName = String.Empty;
        private String _threatCategory = String.Empty;
        private DateTime _threatDateTime;
        private String _action = String.Empty;
        private String _itemPath = String.Empty;
        private String _qItemID = String.Empty;
        private AVUtils.ScanMode _scanMode;
        private AVUtils.MalwareThreatLevel _threatLevel;
        private String _additionalInfo = String.Empty;
        private string _score;
        private bool _wasDetected;
		#endregion

		#region Properties
		/// <summary>
		/// threatDateTime
		/// </summary>
		public DateTime ThreatDateTime
		{
			get { return _threatDateTime; }
			set { _threatDateTime = value; }
		}

		/// <summary>
		/// threatLevelDesc
		/// </summary>
		public string ThreatLevelDesc
		{
			get { return _threatLevelDesc; }
			set { _threatLevelDesc = value; }
		}

		/// <summary>
		/// threatName
		/// </summary>
		public string ThreatName
		{
			get { return _threatName; }
			set { _threatName = value; }
		}
		/// <summary>
		/// threatCategory
		/// </summary>
		public string ThreatCategory
		{
			get { return _threatCategory; }
			set { _threatCategory = value; }
		}
		/// <summary>
		/// action
		/// </summary>
		public string Action
		{
			get { return _action; }
			set { _action = value; }
		}

		/// <summary>
		/// itemPath
		/// </summary>
		public string ItemPath
		{
			get { return _itemPath; }
			set { _itemPath = value; }
		}

		/// <summary>
		/// qItemID
		/// </summary>
		public string QitemID
		{
			get { return _qItemID; }
			set { _qItemID = value; }
		}


		public AVUtils.MalwareThreatLevel ThreatLevel
		{
			get { return _threatLevel; }
			set { _threatLevel = value; }
		}

		public AVUtils.ScanMode ScanMode
		{
			get { return _scanMode; }
			set { _scanMode = value; }
		}
		public string Producer
		{
			get { return _producer; }
			set { _producer = value; }
		}

		public string AdditionalInfo
		{
			get { return _additionalInfo; }
			set { _additionalInfo = value; }
		}

		public string Score
		{
			get { return _score; }
			set { _score = value; }
		}

        public bool WasDetected
        {
            get { return _wasDetected; }
            set { _wasDetected = value; }
        }
        #endregion
        
    }

	#endregion

	/// <summary>
	/// AVScanHistoryItem : each large report line has an id and a list of 
	/// all the items detected in this specific scan with that id.
	/// </summary>
	public class AVScanHistoryItem : Reports.Reporter.HistoryItem
	{
		#region Ctor
		public AVScanHistoryItem()
		{
		}
		#endregion
	}
    public class MalwareReportHeader
    {
        public int itemsCount;
        public AVUtils.ScanMode ScanMode;
        public string Title;
    }
    public class ReportLineItemV2
    {
        /// <summary>
        /// PrimaryReportLine, Lines and Actions are created at construction, so they are not null
        /// unless reassigned.
        /// </summary>
        public ReportLine PrimaryReportLine = new ReportLine();
        public List<ReportLine> Lines = new List<ReportLine>();
        public ReportLine Actions = new ReportLine();

        /// <summary>
        /// Backing store for the string-typed properties below. Keys use the default case-sensitive
        /// comparer, so IsImportScanItem and the lower-case keys must be matched exactly.
        /// </summary>
        Dictionary<string, string> keyValues = new Dictionary<string, string>();
        /// <summary>
        /// Returns defaultVal when the key is absent or maps to null, so getters built on it never
        /// see null.
        /// </summary>
        string _getVal(string key, string defaultVal = "")
        {
            string val = null;
            keyValues.TryGetValue(key, out val);
            return val ?? defaultVal;
        }
        public string ScanID
        {
            get { return _getVal("scanid", ""); }
            set { keyValues["scanid"] = value; }
        }
        public string ScanName
        {
            get { return _getVal("scanname", ""); }
            set { keyValues["scanname"] = value; }
        }
        public string DetectionID
        {
            get { return _getVal("detectionid", ""); }
            set { keyValues["detectionid"] = value; }
        }
        public string ID
        {
            get { return _getVal("id", ""); }
            set { keyValues["id"] = value; }
        }
        public string Producer
        {
            get { return _getVal("producer", ""); }
            set { keyValues["producer"] = value; }
        }
        public string ScanMode
        {
            get { return _getVal("scanmode", ""); }
            set { keyValues["scanmode"] = value; }
        }
        public string ThreatLevelDescription
        {
            // Reads the dictionary directly, so unlike the other getters it throws
            // KeyNotFoundException when threatleveldesc was never set.
            get { return keyValues["threatleveldesc"]; }
            set { keyValues["threatleveldesc"] = value; }
        }
        public string TimeDisplayFormat
        {
            // Derives from TimeInt, so it fails in the same way when no time was stored.
            get { return CommonHelper.DateTimeToDisplayFormat(CommonHelper.TimeTToDateTime(this.TimeInt)); }
        }
        public DateTime Time
        {
            get { return CommonHelper.TimeTToDateTime(this.TimeInt); }
        }
        public int TimeInt
        {
            // The time is stored as decimal text. An absent key yields an empty string from
            // _getVal, which Convert.ToInt32 rejects with a FormatException, so time must be set
            // before Time or TimeDisplayFormat is read.
            get { return Convert.ToInt32(_getVal("time", "")); }
            set { keyValues["time"] = value.ToString(); }
        }
        public void Add(string key, string val)
        {
            // Replaces any existing entry, so adding the same key twice keeps the last value; this
            // can also fill keys that the typed properties read.
            keyValues.Remove(key);
            keyValues[key] = val;
        }
        public bool UserHasTakenActions
        {
            // Stored through bool.ToString as True or False. An unset key gives an empty string,
            // which Convert.ToBoolean rejects with a FormatException, and the same holds for the
            // two flags below.
            get { return Convert.ToBoolean(_getVal("userhastakenactions", "")); }
            set { keyValues["userhastakenactions"] = value.ToString(); }
        }
        public bool ScannerHasTakenActions
        {
            get { return Convert.ToBoolean(_getVal("scannerhastakenactions", "")); }
            set { keyValues["scannerhastakenactions"] = value.ToString(); }
        }
        public bool IsImportScanItem
        {
            get { return Convert.ToBoolean(_getVal("IsImportScanItem", "")); }
            set { keyValues["IsImportScanItem"] = value.ToString(); }
        }
        /// <summary>
        /// Joins the printable copy of each entry in Lines with CRLF, so lines a, b and c give a,
        /// CRLF, b, CRLF, c; PrimaryReportLine and Actions are not included.
        /// </summary>
        public string GetPrintableReportCopy()
        {
            string text = "";

            try
            {
                foreach (ReportLine line in this.Lines)
                {
                    if (text.Length > 0)
                        text += "\r\n";

                    text += line.GetPrintableReportCopy(false);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the text built so far is returned, so a failing line
                // shortens the copy rather than failing the caller.
                Logger.Instance.Error("Report Line GetPrintableReportCopy Error - " + ex.Message, true);
            }

            return text;
        }

    }
    public class MalwaresScanReportExV2
    {
        public MalwareReportHeader Header = new MalwareReportHeader();
        /// <summary>
        /// GlobalActions and lines start as empty lists, so a report with only a header still has
        /// non-null collections.
        /// </summary>
        public List<RequestActionItem> GlobalActions = new List<RequestActionItem>();
        public List<ReportLineItemV2> lines = new List<ReportLineItemV2>();
    }
    public class ATCScanReportExV2
    {
        /// <summary>
        /// Has no initializer, so it stays null until assigned, unlike the other collections here.
        /// </summary>
        public List<ReportLine> detailedReport;
        public MalwareReportHeader Header = new MalwareReportHeader();
        public List<ReportLineItemV2> lines = new List<ReportLineItemV2>();
    }
    public class QuarantineGroupedItems
    {
        /// <summary>
        /// header and ScanID default to null; only lines is created up front.
        /// </summary>
        public ReportLine header;
        public string ScanID;

        public List<ReportLineItemV2> lines = new List<ReportLineItemV2>();
    }
    public class AVReportGenerator : GenericPacket
    {
        public List<ReportLineItemV2> GenerateScanReport(List<string> data)
        {
            // Each string must hold one serialized ReportLineItemV2, and the output keeps the
            // input's order and length.
            return data.ConvertAll(new Converter<string, ReportLineItemV2>(x => NewtonsoftHelper.DeserializeObject<ReportLineItemV2>(x, true)));            
        }
        public List<AVScanHistoryItem> GenerateHistoryReport(List<string> data)
        {
            // Each string becomes one AVScanHistoryItem, whose members all come from the
            // Reporter.HistoryItem base.
            return data.ConvertAll(new Converter<string, AVScanHistoryItem>(x => NewtonsoftHelper.DeserializeObject<AVScanHistoryItem>(x, true)));
        }
        public AVQuickReportItem GenerateQuickReport(List<string> data)
        {
            // Only the first string is used, and any further strings are ignored; an empty list
            // makes ElementAt throw ArgumentOutOfRangeException.
            return NewtonsoftHelper.DeserializeObject<AVQuickReportItem>(data.ElementAt(0), true);
        }
    }
}
