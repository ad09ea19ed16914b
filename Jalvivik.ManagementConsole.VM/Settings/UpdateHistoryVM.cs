/*
 * Backs a settings view that lists update history entries. When the view is shown, PrepareToShow
 * sets the automatic-update panel flag and rebuilds the list: history strings come from
 * FeaturesDataAccess, each is parsed through one reused UpdaterPacket, and the resulting records
 * are published through a change-notifying property. The constructor builds commands that hold
 * this view model, and internal methods let them refresh the view, open the update-now panel or
 * pass a URL to InteractivityVM.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows.Input;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ManagementConsole.Net;
using System.Windows;
using Jalvivik.ObjectModule.Common;
using System.ServiceProcess;
using System.Windows.Threading;


namespace Jalvivik.ManagementConsole.VM.Settings
{
    #region Update History

    /// <summary>
    /// One parsed history entry for display; IsError and IsMessage are always set as opposites, so
    /// the view can show either the error text or the message text for a row.
    /// </summary>
    public class UpdateHistryRecord
    {
        public string                       UpdateHistoryDate {get; set;}
        public string                       UpdateHistoryTime {get; set;}
        public string                       UpdateHistoryMessage {get; set;}
        public string                       UpdateHistoryError {get; set;}
        /// <summary>
        /// The _t properties hold the message and error cut to 50 characters by
        /// Utils.GetTruncatedMessageString, while the untruncated text stays in the plain
        /// properties.
        /// </summary>
        public string                       UpdateHistoryMessage_t {get; set;}
        public string                       UpdateHistoryError_t {get; set;}
        public bool                         IsError {get; set;}
        public bool                         IsMessage {get; set;}

        /// <summary>
        /// Set to null rather than an empty string when the packet has no tooltip.
        /// </summary>
        public string                       ToolTip {get; set;}
        /// <summary>
        /// Every record gets the same command instance as the view model, so a row button reaches
        /// this view model.
        /// </summary>
        public ICommand                     btnUpdateHistoryInfo_Clicked {get; set;}
    }

    public class UpdateHistoryVM : BaseVM, IDisposable
    {
       #region Properties 

        public bool IsInitial = false;

        private IEnumerable<UpdateHistryRecord> _listUpdateHistory;
        public IEnumerable<UpdateHistryRecord> listUpdateHistory
        {
            get { return _listUpdateHistory; }
            set
            {
                // For this interface type the comparison is by reference, so assigning a newly
                // built list always raises the notification, even when its contents match the old
                // one.
                if (_listUpdateHistory != value)
                {
                    _listUpdateHistory = value;
                    NotifyPropertyChanged("listUpdateHistory");
                }
            }
        }

        private bool _pnlAutomaticUpdated_Visible;
        public bool pnlAutomaticUpdated_Visible {
            get { return _pnlAutomaticUpdated_Visible; }
            set {
                if (_pnlAutomaticUpdated_Visible != value)
                {
                    _pnlAutomaticUpdated_Visible = value;
                    NotifyPropertyChanged("pnlAutomaticUpdated_Visible");
                }
            }
        }

        public ICommand btnUpdateHistoryInfo_Clicked { get { return _btnUpdateHistoryInfo_Clicked; } }
        private readonly ICommand _btnUpdateHistoryInfo_Clicked;

        public ICommand btnRefreshHistory_Click { get { return _btnRefreshHistory_Click; } }
        private readonly ICommand _btnRefreshHistory_Click;

        public ICommand btnUpdateNow_Click { get { return _btnUpdateNow_Click; } }
        private readonly ICommand _btnUpdateNow_Click;

        #endregion

        /// <summary>
        /// Each command is given this instance so its execution can call back into the internal
        /// methods below.
        /// </summary>
        public UpdateHistoryVM(
            BaseVM parent) : base (parent, ViewMode.View) 
        {
            _btnRefreshHistory_Click    = new UpdateHistory_RefreshHistoryCommand(this);
            _btnUpdateNow_Click         = new UpdateHistory_UpdateNowCommand(this);
            _btnUpdateHistoryInfo_Clicked = new UpdateHistory_InfoCommand(this);
        }

        void IDisposable.Dispose()
        {           
        }

        public override void PrepareToShow()
        {
            // The automatic-update panel shows only when InteractivityVM reports IsWSA as false.
            pnlAutomaticUpdated_Visible = !InteractivityVM.Instance.IsWSA;

            PopulateUpdateHistoryDA();
        }
        
        /// <summary>
        /// Rebuilds the whole list on each call; a null result from data access throws instead of
        /// leaving the old list in place.
        /// </summary>
        private void PopulateUpdateHistoryDA()
        {
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            List<UpdateHistryRecord> list = new List<UpdateHistryRecord>();

            List<string> listHistory = featuresDataAccess.GetHistoryRecords(FeatureType.WindowsUpdate100, "100");

            if (listHistory == null)
            {
                throw new Exception("FeaturesDataAccess.GetHistoryRecords returned null");
            }

            if (listHistory != null)
                {
                    // A single packet is reused for every item, which is why Reset runs before
                    // each GetPacket call.
                    var packet = new UpdaterPacket();

                    foreach (var item in listHistory)
                    {
                        packet.Reset();
                        packet.GetPacket(item);
                        string result = packet.Result;
                        DateTime dtVal = packet.DateTimeVal;
                        string actualMsg = string.Empty;
                        string errorMsg = string.Empty;

                        // A Failed result fills only the error text; any other result fills only
                        // the display message, and the unused one stays an empty string.
                        if (result == Protocol.Result.Failed)
                        {                            
                            errorMsg = packet.ErrorMessage;
                        }
                        else
                        {
                            actualMsg = packet.DisplayMessage;
                        }                      

                        // Invariant culture keeps the output the same on every machine: a time of
                        // 14:05 becomes "2:05 PM", and month 3, day 7 becomes "3/7/" followed by
                        // the four-digit year.
                        list.Add(new UpdateHistryRecord
                        {                            
                            UpdateHistoryDate           = dtVal.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
                            UpdateHistoryTime           = dtVal.ToString("h:mm tt", CultureInfo.InvariantCulture),
                            IsError                     = result == Protocol.Result.Failed,
                            IsMessage                   = result != Protocol.Result.Failed,
                            UpdateHistoryMessage        = actualMsg,
                            UpdateHistoryError          = errorMsg,
                            UpdateHistoryMessage_t      = Utils.GetTruncatedMessageString(actualMsg, 50),
                            UpdateHistoryError_t        = Utils.GetTruncatedMessageString(errorMsg, 50),
                            ToolTip                     = string.IsNullOrEmpty(packet.ToolTip) ? null : packet.ToolTip,
                            btnUpdateHistoryInfo_Clicked = btnUpdateHistoryInfo_Clicked,
                        });
                    }

                    // Empties the list returned by data access once every item has been turned
                    // into a record.
                    listHistory.Clear();
            }

            // Assigned even when no history exists, so the view then shows an empty list.
            listUpdateHistory = list;
        }

        #region Refresh History

        /// <summary>
        /// Refresh is handed to the base Show method with false.
        /// </summary>
        internal void RefresgHistoryCommandRelay()
        {
            Show(false);
        }

        /// <summary>
        /// If the settings page's NVM is not a SettingsPageVM, the as-cast yields null and the
        /// member access throws.
        /// </summary>
        internal void UpdateNowCommand()
        {
            (ViewNavigation.MainWindow.vmSettingsPage.NVM as SettingsPageVM).vmUpdatesTab.vmUpdateNowPanel.Show(true);
        }

        /// <summary>
        /// The URL is passed on unchanged.
        /// </summary>
        internal void UpdateHistoryInfo(string url)
        {
            InteractivityVM.Instance.PerformAction(url);
        }        
        #endregion
    }
    #endregion       

    /// <summary>
    /// Runs the update-now action; the parameter is ignored and the call goes straight to the view
    /// model's UpdateNowCommand.
    /// </summary>
    public class UpdateHistory_UpdateNowCommand : BaseCommand
    {
        private readonly UpdateHistoryVM vm;

        public UpdateHistory_UpdateNowCommand(UpdateHistoryVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.UpdateNowCommand();
        }
    }
}
