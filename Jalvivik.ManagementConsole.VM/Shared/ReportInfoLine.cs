/*
 * Turns a service ReportLine into the bindable ReportInfoLine shown in report lists.
 * ReportInfoFrom splits the text around the highlighted part and parses a JSON button action into
 * ReportLineActionInfo entries that share one command. It also picks the button display style from
 * the action name and decides whether a single button or an action list is shown. Any failure is
 * logged with the serialized source line and rethrown.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Ink;
using static Jalvivik.ObjectModule.Entitlement.EntitlementResponse;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    /// <summary>
    /// One selectable action of a report line; it keeps the parsed request item, a back-reference
    /// to its owning line and the same command as that line.
    /// </summary>
    public class ReportLineActionInfo : BaseModel
    {
        private bool _isEnabled;

        public string Text { get; set; }
        public RequestActionItem item { get; set; }
        public ReportInfoLine line { get; set; }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    this.NotifyPropertyChanged("IsEnabled");
                }
            }
        }

        /// <summary>
        /// Lets any control that displays the object as text show the action's label.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }

        public ICommand btnAction_Click { get; set; }
    }

    public class ReportInfoLine
    {
        public FeatureType ScanInfoByFeatureType { get; set; }
        public string lblPreHighlighted_Text { get; set; }
        public string lblHighlighted_Text { get; set; }
        public string lblPostHighlighted_Text { get; set; }
        public string btnAction_Text { get; set; }
        public bool btnAction_Visible { get; set; }
        public bool lstActions_Visible { get; set; }

        public List<ReportLineActionInfo> lstActions { get; set; }
        public object btnAction_Parameter { get; set; }
        public ReportInfoLineButtonDisplay btnAction_Display { get; set; }
        public string Severity { get; set; }
        public bool Blink { get; set; }
        public bool IconBlink { get; set; }
        public ICommand btnAction_Click { get; set; }
        public Boolean Indented { get; set; }
        public string ToolTip { get; set; }
        public bool ToolTip_Visible { get; set; }

        public static ReportInfoLine ReportInfoFrom(ReportLine line, ICommand actionHandler = null, bool indented = false, bool enableActions = true)
        {
            ReportInfoLine uiLine;
            try
            {
                // A null line gives null rather than an exception.
                if (line == null)
                {
                    return null;
                }
                uiLine = new ReportInfoLine();


                // When the highlight is empty or absent from Text, the whole text goes before the
                // highlight. TextBold lines still show HighlightedText as the bold part.
                if (string.IsNullOrEmpty(line.HighlightedText) || !line.Text.Contains(line.HighlightedText))
                {
                    uiLine.lblPreHighlighted_Text = line.Text;
                    uiLine.lblHighlighted_Text = string.Empty;
                    uiLine.lblPostHighlighted_Text = string.Empty;
                    if (line.ReportLineFormat == ReportLineFormat.TextBold)
                    {
                        uiLine.lblHighlighted_Text = line.HighlightedText;
                    }
                }
                else
                {
                    // Splits at the first occurrence: Text "Found 3 threats today" with highlight
                    // "3 threats" gives "Found ", "3 threats" and " today".
                    uiLine.lblPreHighlighted_Text = line.Text.Remove(line.Text.IndexOf(line.HighlightedText));
                    uiLine.lblHighlighted_Text = line.HighlightedText;
                    uiLine.lblPostHighlighted_Text = line.Text.Remove(0, line.Text.IndexOf(line.HighlightedText) + line.HighlightedText.Length);
                }


                if (line.ShowButton)
                {
                    List<RequestActionItem> requestActionItems = null;


                    // ButtonAction must be non-null whenever ShowButton is true; a null value
                    // throws and reaches the outer catch.
                    if (!line.ButtonAction.StartsWith(EntitlementAction.EntActionMark) && !line.ButtonAction.IsURLValid() && NewtonsoftHelper.IsJson(line.ButtonAction))
                    {
                        try
                        {
                            requestActionItems = line.ButtonAction.DeserializeObject<List<RequestActionItem>>();
                        }
                        catch
                        {
                        }
                    }

                    // Whenever ButtonAction is JSON, this parse runs and its result is what is
                    // kept. A parse failure leaves the list as the block above set it.
                    if (NewtonsoftHelper.IsJson(line.ButtonAction))
                    {
                        try
                        {
                            requestActionItems = line.ButtonAction.DeserializeObject<List<RequestActionItem>>();
                        }
                        catch
                        {
                        }
                    }


                    if (requestActionItems != null)
                    {
                        // Every action gets the shared handler and the enableActions flag, so
                        // callers can list actions while keeping them disabled.
                        uiLine.lstActions = requestActionItems.Select(c => new ReportLineActionInfo()
                        {
                            btnAction_Click = actionHandler,
                            item = c,
                            line = uiLine,
                            Text = c.Text,
                            IsEnabled = enableActions,
                        }).ToList();
                    }
                }

                uiLine.btnAction_Text = line.ButtonName;
                uiLine.btnAction_Display = ReportInfoLineButtonDisplay.Text;
                ButtonAction ba;
                // A ButtonAction that names a ButtonAction member selects the display style of the
                // same name. If ReportInfoLineButtonDisplay has no such member, Parse throws and
                // Text remains.
                if (Enum.TryParse(line.ButtonAction, out ba))
                {
                    try
                    {
                        uiLine.btnAction_Display = (ReportInfoLineButtonDisplay)Enum.Parse(typeof(ReportInfoLineButtonDisplay), ba.ToString());
                    }
                    catch
                    {

                    }
                }
                // With ShowButton set, three actions hide the button and show the list, one action
                // shows the button, and no parsed list shows the button alone. Lines without
                // ShowButton show neither.
                uiLine.btnAction_Visible = line.ShowButton && (uiLine.lstActions == null || uiLine.lstActions.Count == 1);
                uiLine.lstActions_Visible = uiLine.lstActions?.Count() > 1;
                if (uiLine.lstActions != null && uiLine.lstActions.Count == 1) //Only one action use the specific action
                {
                    // With exactly one action, the button passes that action object; otherwise it
                    // passes the raw ButtonAction string.
                    uiLine.btnAction_Parameter = uiLine.lstActions.First();
                }
                else
                {
                    uiLine.btnAction_Parameter = line.ButtonAction;
                }
                uiLine.Blink = line.Blink;
                uiLine.Severity = line.Severity.ToString();
                uiLine.btnAction_Click = actionHandler;
                uiLine.Indented = indented;
                uiLine.ToolTip = line.ToolTip;
                uiLine.ToolTip_Visible = !string.IsNullOrEmpty(uiLine.ToolTip);
                return uiLine;
            }
            catch
            {
                try
                {
                    Logger.Instance.Error("ReportInfoLine ReportInfoFrom Error - " + line.SerializesObject(), false);
                }
                catch
                {

                }

                // Rethrows the original exception after logging; a failure while serializing the
                // line for the log is swallowed.
                throw;

            }
        }
    }
}
