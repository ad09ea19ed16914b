/*
 * Displays a titled report. ShowReport converts each ReportLine into a ReportInfoLine bound to the
 * row action command, sets the list and title, builds a plain-text copy of the report, and then
 * calls Show. Row actions pass their string parameter on to
 * InteractivityVM.Instance.PerformAction. The copy command puts the stored plain-text copy on the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using Jalvivik.ManagementConsole.VM.Shared;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ATCReportV2VM : BaseVM, IDisposable
    {
        private string _lblATCReportTitle;
        public string lblATCReportTitle
        {
            get
            {
                return _lblATCReportTitle;
            }
            set
            {
                if (value != _lblATCReportTitle)
                {
                    _lblATCReportTitle = value;
                    // The string must match the property name exactly, or bound views will not
                    // refresh.
                    NotifyPropertyChanged("lblATCReportTitle");
                }
            }
        }

        private List<ReportInfoLine> _lstATCReportLines;
        public List<ReportInfoLine> lstATCReportLines
        {
            get
            {
                return _lstATCReportLines;
            }
            set
            {
                if (value != _lstATCReportLines)
                {
                    _lstATCReportLines = value;
                    NotifyPropertyChanged("lstATCReportLines");
                }
            }
        }

        /// <summary>
        /// This is a plain auto-property with no change notification, and ShowReport sets it.
        /// </summary>
        public string PrintableVersion { get; set; }

        private readonly ICommand _btnReportAction;
        public ICommand btnReportAction
        {
            get
            {
                return _btnReportAction;
            }
        }

        private ICommand _bntCopyToClipboard_Click;
        public ICommand bntCopyToClipboard_Click
        {
            get
            {
                return _bntCopyToClipboard_Click;
            }
        }



        // constructor :
        public ATCReportV2VM(BaseVM parent, Jalvivik.ManagementConsole.VM.ViewMode viewMode = Jalvivik.ManagementConsole.VM.ViewMode.View) : base(parent, viewMode)
        {
            // Each report row is given this command, so a row action arrives here with that row's
            // string parameter.
            _btnReportAction = new RelayCommand<string>(ReportActionExecute);
            _bntCopyToClipboard_Click = new RelayCommand(CopyToClipboard);
        }

        private void CopyToClipboard()
        {
            // This relies on ShowReport having already stored the text.
            System.Windows.Clipboard.SetText(PrintableVersion);
        }

        public void ShowReport(int itemsCount, List<ReportLine> report, string title)
        {
            List<ReportInfoLine> lst = new List<ReportInfoLine>();

            foreach (ReportLine repLine in report)
            {
                // Lines for which ReportInfoFrom returns null are skipped, so the shown list can
                // be shorter than the report.
                ReportInfoLine repInfo = ReportInfoLine.ReportInfoFrom(repLine, btnReportAction, false, true);
                if (repInfo != null)
                    lst.Add(repInfo);
            }

            // A new list is assigned instead of changing the old one, so the setter's reference
            // check sees a change and raises the notification.
            lstATCReportLines = lst;
            lblATCReportTitle = title;

            this.PrintableVersion = ReportLine.GetPrintableReportsCopy(report, false);

            // Show comes last, after the list, title and text are set, so the view opens with the
            // new content.
            Show(true, null);
        }

        public override void PrepareToShow()
        {
        }

        public override void PrepareToHide()
        {
        }

        private void ReportActionExecute(string parameter)
        {
            InteractivityVM.Instance.PerformAction(parameter);
        }

        public void Dispose()
        {
        }
    }
}
