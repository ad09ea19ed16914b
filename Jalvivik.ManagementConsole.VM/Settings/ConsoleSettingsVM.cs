/*
 * Loads the console's settings policy, exposes its fields as bindable checkbox and list values,
 * and writes them back. PrepareToShow reads the MCSettingsPacket through FeaturesDataAccess and
 * copies five fields into the properties. The Save button runs SaveDA, which re-reads the packet,
 * overlays those five fields, stores it, and shows the saved label on success. The Cancel command
 * calls back into Cancel. Two of the checkboxes are stored inverted or as an enum, so load and
 * save must keep the same mappings.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows.Input;
using System.ComponentModel;
using System.ServiceProcess;
using System.Security.Principal;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.ManagementConsole.Net;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Packets.Policies;

namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// View model for the console tab. Each property setter raises a change notice only when the
    /// value actually changes, so assigning the same value again is silent.
    /// </summary>
    public class ConsoleSettingsVM : BaseVM
    {

        #region INotifyPropertyChanged
        /// <summary>
        /// Inactivity timeout in minutes, copied to and from MCLoggedTimeoutIntevalMinutes with no
        /// range check here.
        /// </summary>
        private int _lstInactivityMinutes_Value;
        public int lstInactivityMinutes_Value
        {
            get { return _lstInactivityMinutes_Value; }
            set { if (value != _lstInactivityMinutes_Value) { _lstInactivityMinutes_Value = value; NotifyPropertyChanged("lstInactivityMinutes_Value"); } }
        }

        private bool _chkRestrictAccessToAM_Checked;
        public bool chkRestrictAccessToAM_Checked
        {
            get { return _chkRestrictAccessToAM_Checked; }
            set { if (value != _chkRestrictAccessToAM_Checked) { _chkRestrictAccessToAM_Checked = value; NotifyPropertyChanged("chkRestrictAccessToAM_Checked"); } }
        }

        /// <summary>
        /// The panel wrappers are created in the constructor, so bindings see a non-null object
        /// before any load.
        /// </summary>
        private ManagedUIElement _pnlRestrictAccessToAM;
        public ManagedUIElement pnlRestrictAccessToAM
        {
            get { return _pnlRestrictAccessToAM; }
            set { if (value != _pnlRestrictAccessToAM) { _pnlRestrictAccessToAM = value; NotifyPropertyChanged("pnlRestrictAccessToAM"); } }
        }

        private ManagedUIElement _pnlRestrictAccessToDevices;
        public ManagedUIElement pnlRestrictAccessToDevices
        {
            get { return _pnlRestrictAccessToDevices; }
            set { if (value != _pnlRestrictAccessToDevices) { _pnlRestrictAccessToDevices = value; NotifyPropertyChanged("pnlRestrictAccessToDevices"); } }
        }

        private ManagedUIElement _pnlHomePageQuickActions;
        public ManagedUIElement pnlHomePageQuickActions
        {
            get { return _pnlHomePageQuickActions; }
            set { if (value != _pnlHomePageQuickActions) { _pnlHomePageQuickActions = value; NotifyPropertyChanged("pnlHomePageQuickActions"); } }
        }

        private ManagedUIElement _pnlQuarantineGroupView;
        public ManagedUIElement pnlQuarantineGroupView
        {
            get { return _pnlQuarantineGroupView; }
            set { if (value != _pnlQuarantineGroupView) { _pnlQuarantineGroupView = value; NotifyPropertyChanged("pnlQuarantineGroupView"); } }
        }

        private bool _chkRestrictAccessToDevices_Checked;
        public bool chkRestrictAccessToDevices_Checked
        {
            get { return _chkRestrictAccessToDevices_Checked; }
            set { if (value != _chkRestrictAccessToDevices_Checked) { _chkRestrictAccessToDevices_Checked = value; NotifyPropertyChanged("chkRestrictAccessToDevices_Checked"); } }
        }

        private bool _chkHomePageHideQuickActions_Checked;
        public bool chkHomePageHideQuickActions_Checked
        {
            get { return _chkHomePageHideQuickActions_Checked; }
            set { if (value != _chkHomePageHideQuickActions_Checked) { _chkHomePageHideQuickActions_Checked = value; NotifyPropertyChanged("chkHomePageHideQuickActions_Checked"); } }
        }

        private bool _chkQuarantineGroupView_Checked;
        public bool chkQuarantineGroupView_Checked
        {
            get { return _chkQuarantineGroupView_Checked; }
            set { if (value != _chkQuarantineGroupView_Checked) { _chkQuarantineGroupView_Checked = value; NotifyPropertyChanged("chkQuarantineGroupView_Checked"); } }
        }


        /// <summary>
        /// Built in the constructor with a lambda that calls SaveDA; the setter replaces the whole
        /// wrapper.
        /// </summary>
        private ManagedExecutableUI _btnSave;
        public ManagedExecutableUI btnSave
        {
            get { return _btnSave; }
            set { if (value != _btnSave) { _btnSave = value; NotifyPropertyChanged("btnSave"); } }
        }

        /// <summary>
        /// False after each PrepareToShow; after SaveDA it holds the result of SetPolicies, so a
        /// failed save leaves it false.
        /// </summary>
        private bool _lblChangesSaved_Show;
        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set { if (value != _lblChangesSaved_Show) { _lblChangesSaved_Show = value; NotifyPropertyChanged("lblChangesSaved_Show"); } }
        }


        /// <summary>
        /// Readonly and set once in the constructor, so the binding never sees the command change.
        /// </summary>
        private readonly ICommand _btnCancel_Click;
        public ICommand btnCancel_Click { get { return _btnCancel_Click; } }
        #endregion

        public ConsoleSettingsVM(BaseVM parent)
    : base(parent, ViewMode.View)
        {
            pnlRestrictAccessToAM = new Jalvivik.ManagementConsole.VM.ManagedUIElement();
            pnlRestrictAccessToDevices = new Jalvivik.ManagementConsole.VM.ManagedUIElement();
            pnlHomePageQuickActions = new Jalvivik.ManagementConsole.VM.ManagedUIElement();
            pnlQuarantineGroupView = new Jalvivik.ManagementConsole.VM.ManagedUIElement();


            // The lambda ignores its argument x, and the second argument is passed as null.
            _btnSave = new Jalvivik.ManagementConsole.VM.ManagedExecutableUI(
                x => SaveDA(), null);

            _btnCancel_Click = new ConsoleSettingsCancelCommand(this);

        }

        /// <summary>
        /// Reads the stored packet each time the tab is shown, so unsaved edits are replaced by
        /// stored values. For example, SupportUserDashboards true loads as the hide-quick-actions
        /// box unchecked.
        /// </summary>
        public override void PrepareToShow()
        {
            MCSettingsPacket packet = new FeaturesDataAccess().GetPolicies<MCSettingsPacket>(ExManagementConsoleServices.GetProductFeature(),
                Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypMCSettings);
            this.lstInactivityMinutes_Value = packet.MCLoggedTimeoutIntevalMinutes;
            this.chkRestrictAccessToAM_Checked = packet.RestrictAMConfig;
            this.chkRestrictAccessToDevices_Checked = packet.RestrictDevicesAccess;
            // The stored flag is the inverse of the checkbox: dashboards supported means quick
            // actions are not hidden.
            this.chkHomePageHideQuickActions_Checked = !packet.SupportUserDashboards;
            // Only GroupView checks the box; any other stored mode leaves it unchecked.
            this.chkQuarantineGroupView_Checked = (packet.QurantineViewMode == QurantineViewMode.GroupView);
            // Hides the saved label so a previous save's message does not linger on a fresh load.
            this.lblChangesSaved_Show = false;
        }

        /// <summary>
        /// Fetches the current packet first rather than building a new one, so packet fields this
        /// view does not expose keep their stored values while the five edited ones are
        /// overwritten.
        /// </summary>
        public void SaveDA()
        {
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            MCSettingsPacket packet = featuresDataAccess.GetPolicies<MCSettingsPacket>(ExManagementConsoleServices.GetProductFeature(),
                Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypMCSettings);

            packet.MCLoggedTimeoutIntevalMinutes = this.lstInactivityMinutes_Value;
            packet.RestrictAMConfig = this.chkRestrictAccessToAM_Checked;
            packet.RestrictDevicesAccess = this.chkRestrictAccessToDevices_Checked;
            packet.SupportUserDashboards = !this.chkHomePageHideQuickActions_Checked;
            // An unchecked box always saves as ListView, mirroring the load rule in PrepareToShow.
            packet.QurantineViewMode = this.chkQuarantineGroupView_Checked ? QurantineViewMode.GroupView : QurantineViewMode.ListView;
            // The same FeaturesDataAccess instance and product feature used for the read are used
            // for the write.
            this.lblChangesSaved_Show = featuresDataAccess.SetPolicies(ExManagementConsoleServices.GetProductFeature(), packet);
        }

        /// <summary>
        /// Called by the Cancel command. It only calls Refresh and resets nothing itself.
        /// </summary>
        internal void Cancel()
        {
            Refresh();
        }

    }


    /// <summary>
    /// Cancel command for the console tab; it holds the view model it was built with.
    /// </summary>
    public class ConsoleSettingsCancelCommand : ICommand
    {
        private readonly ConsoleSettingsVM vm;

        public ConsoleSettingsCancelCommand(ConsoleSettingsVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Add and remove do nothing, so the UI is never told to re-query CanExecute; combined with
        /// CanExecute returning true, the command is always enabled.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            vm.Cancel();
        }
    }

}
