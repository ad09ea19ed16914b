/*
 * Defines report lines in display and log forms. The base ReportLine holds text, a highlighted
 * part, a severity, an optional button and a layout format. Subclasses add a result flag, timing
 * and token data, or notification-center fields, and TelemetryReportLine is a separate key/value
 * record. The constructors fill the same properties with different defaults, and static helpers
 * join a list of lines into printable text or a compact log string.
 */
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule
{
    public class ReportLine
    {
        #region Constructors

        public ReportLine()
        {
            IsGlobal = true;
            ReportLineFormat = ReportLineFormat.IconTextHighLightedTextButton;
        }

        /// <summary>
        /// Chains to the full constructor with no button, no blink, global set and no tooltip,
        /// passing forBanner through.
        /// </summary>
        public ReportLine(string text, string value, ReportSeverity severity, bool forBanner)
            : this(text, value, severity, false, "", "",forBanner,false,true,"")
        {
            ReportLineFormat = ReportLineFormat.IconTextHighLightedTextButton;
        }

        public ReportLine(string text, string highlightedText, ReportSeverity severity, bool showButton = false,
                          string buttonName = "", string buttonAction = "", bool forBanner = false,
                          bool blink = false, bool isGlobal = true, string toolTip = "")
        {
            Text = text;
            // Outside banner mode the highlight is the tail of the text from the first match
            // onward: text "Found 3 threats" with "3" gives "3 threats". If there is no match,
            // IndexOf returns -1 and Substring throws, as it also does for null text. The catch
            // then leaves HighlightedText null.
            if (!String.IsNullOrEmpty(highlightedText))
            {
                try
                {
                    if (forBanner)
                    {
                        HighlightedText = highlightedText;
                    }
                    else
                    {
                        HighlightedText = text.Substring(text.IndexOf(highlightedText));  
                    }
                }
                catch(Exception)
                {

                }
                
            }
            Severity = severity;
            ShowButton = showButton;
            ButtonName = buttonName;
            ButtonAction = buttonAction;
            Blink = blink;
            IsGlobal = isGlobal;
            ToolTip = toolTip;
            ReportLineFormat = ReportLineFormat.IconTextHighLightedTextButton;
        }

        /// <summary>
        /// Keeps highlightedText as given, with no search in text, and marks the line as not
        /// global, unlike the other constructors.
        /// </summary>
        public ReportLine(ReportLineFormat reportLineFormat, string text, string highlightedText, ReportSeverity severity = ReportSeverity.Normal, bool showButton = false,
                          string buttonName = "", string buttonAction = "")
        {
            Text = text;
            HighlightedText = highlightedText;
            Severity = severity;
            ShowButton = showButton;
            ButtonName = buttonName;
            ButtonAction = buttonAction;
            Blink = false;
            IsGlobal = false;
            ToolTip = "";
            ReportLineFormat = reportLineFormat;
        }
        #endregion
        
        #region Properties
        public string Text { get; set; }

        public string HighlightedText { get; set; }

        public ReportSeverity Severity { get; set; }

        public bool ShowButton { get; set; }

        public string ButtonName { get; set; }

        public string ButtonAction { get; set; }

        public bool Blink { get; set; }

        public bool IsGlobal { get; set; }

        public string ToolTip { get; set; }

        public ReportLineFormat ReportLineFormat { get; set; }

        #endregion

        #region Public methods
        public string GetPrintableReportCopy(bool withMargins = false)
        {
            return GetPrintableReportsCopy(new List<ReportLine>() {this}, withMargins);
        }

        /// <summary>
        /// Joins lines with a blank line between them. Each line becomes "Severity - Text" with
        /// margins or "- Text" without, plus a tab and "[ToolTip] - ..." when a tooltip is set.
        /// Lines "A" and "B" without margins give "- A\r\n\r\n- B", and an empty list gives an
        /// empty string.
        /// </summary>
        public static string GetPrintableReportsCopy(List<ReportLine> lines, bool withMargins = false)
        {
            string allReports = "";
            foreach (var line in lines)
            {
                if (!String.IsNullOrEmpty(allReports))
                {
                    allReports += "\r\n\r\n";
                }
                if (withMargins)
                {
                    allReports += String.Format("{0} - {1}", line.Severity, line.Text);
                }
                else
                {
                    allReports += "- " + line.Text;
                }
                if (!String.IsNullOrEmpty(line.ToolTip))
                {
                    allReports += "\t[ToolTip] - " + line.ToolTip;
                }
            }
            return allReports;
        }

        /// <summary>
        /// Joins lines with a single line break. A line becomes "Severity-Text-Highlight", or
        /// "Text-Severity-Highlight" for TextIconHighLightedTextButton, and a shown button adds
        /// "-name-action" with placeholders for empty parts. Lines in any other format add only the
        /// button part. The separator is added only after non-empty output, so a first line that
        /// adds nothing produces no leading break.
        /// </summary>
        public static string GetLogsReportsCopy(List<ReportLine> lines)
        {
            string allReports = "";
            foreach (var reportLine in lines)
            {
                if (!String.IsNullOrEmpty(allReports))
                {
                    allReports += "\r\n";
                }

                if (reportLine.ReportLineFormat == ReportLineFormat.IconTextHighLightedTextButton)
                {
                    allReports += String.Format("{0}-{1}-{2}", reportLine.Severity, reportLine.Text, reportLine.HighlightedText);
                }
                else if(reportLine.ReportLineFormat == ReportLineFormat.TextIconHighLightedTextButton)
                {
                    allReports += String.Format("{0}-{1}-{2}", reportLine.Text, reportLine.Severity, reportLine.HighlightedText);
                }
                
                if (reportLine.ShowButton)
                {
                    allReports +=
                        "-" + (!String.IsNullOrEmpty(reportLine.ButtonName) ? reportLine.ButtonName : "NoButtonName") +
                        "-" +
                        (!String.IsNullOrEmpty(reportLine.ButtonAction) ? reportLine.ButtonAction : "NoButtonAction");
                }
            }
            return allReports;
        } 
        #endregion
    }

    public class ReportLineEx : ReportLine
    {
        public ReportLineEx() : base()
        {
        }

        public bool ResultOk;
    }

    public class ReportLineEx2 : ReportLine
    {
        public ReportLineEx2()
            : base()
        {
        }


        public DateTime Time;

        public string channelID;

        public string TimeDesc;

        public string TimeDecimal;

        public string ExtraInfo;

       
        /// <summary>
        /// Starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<Tuple<string, string, string>> TokensProperties = new List<Tuple<string, string, string>>();
    }



    public class ReportLineNotificationCenter : ReportLine
    {
        public DateTime PresentTime;

        public bool IsCloudRenewMessage;

        /// <summary>
        /// With these defaults a notification does not expire (ExpirationTime is DateTime.MaxValue)
        /// and has no present time (MinValue).
        /// </summary>
        public ReportLineNotificationCenter()
            : base()
        {
            ExpirationTime = DateTime.MaxValue;
            TimeFormat = ReportTimeFormat.DateOnly;
            DeletableFromCacheWhenDismissed = false;
            RestrictedByQueueSize = false;
            PrivateData = "";
            ExtraData = "";
            OnButtonClickDismissNotification = false;
            Transactional = false;
            PresentTime = DateTime.MinValue;
            IsCloudRenewMessage = false;
        }

        /// <summary>
        /// Builds "&lt;feature&gt;_&lt;id&gt;", which GetIDFromNotificationID splits apart again.
        /// </summary>
        public static string GetNotificationID(FeatureType featureType, string id)
        {
            return String.Format("{0}_{1}", featureType, id);
        }

        /// <summary>
        /// Returns the text after the last underscore, so an id that itself contains "_" does not
        /// come back whole: "F_a_b" gives "b". A string with no underscore comes back unchanged,
        /// and a null argument throws inside the try and yields "".
        /// </summary>
        public static string GetIDFromNotificationID(string notificationID)
        {
            try
            {
                var idParts = notificationID.Split('_');
                return idParts.Last();

            }
            catch
            {
                
            }
            return "";
        }

        public string ID { get; set; }

        public DateTime Time { get; set; }

        public ReportTimeFormat TimeFormat { get; set; }

        public DateTime ExpirationTime { get; set; }

        public string Title { get; set; }

        public string SubTitle { get; set; }

        public bool Transactional { get; set; }

        public FeatureType FeatureType { get; set; }

        public ProductType ProductType { get; set; }

        public RemediationCommand RemediationCommand { get; set; }

        public bool Read { get; set; }

        public bool SupportDismiss { get; set; }

        public bool Dismissed { get; set; }

        public bool OnButtonClickDismissNotification { get; set; }

        public string PrivateData { get; set; }

        public string ExtraData { get; set; }

        public bool DeletableFromCacheWhenDismissed { get; set; }

        public bool RestrictedByQueueSize { get; set; }
    }

    /// <summary>
    /// A standalone key/value record with a severity; it does not derive from ReportLine.
    /// </summary>
    public class TelemetryReportLine
    {
        public string Key;
        public string Value;
        public ReportSeverity Severity;

        public TelemetryReportLine(string key, string value, ReportSeverity severity)
        {
            Key = key;
            Value = value;
            Severity = severity;
        }
    }
}
