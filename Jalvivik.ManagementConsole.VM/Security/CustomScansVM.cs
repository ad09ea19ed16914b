/*
 * Backs the custom-scans page: it loads the stored list of custom scan settings, shows them as
 * CustomScanModel items, and writes the whole list back after each add, edit or delete. GetScans
 * fills _savedPacket and lstCustomScans. SaveScan and DeleteScan rebuild the snapshot from
 * lstCustomScans into that same packet, store it with SetPolicies, and the list is then reloaded.
 * The command classes at the end hold this VM and forward button clicks to its internal methods.
 * Scan requests go out as AVScanRequestPacket JSON through ScanNow, and failures show the error
 * panel.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.TaskSchedular;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class CustomScansVM : BaseVM
    {
        ObservableItemCollection<CustomScanModel> _lstCustomScans;
        /// <summary>
        /// Each assigned collection gets handlers that re-raise this property's notification when
        /// an item or the membership changes, so a change inside the list also reaches
        /// CustomScansVM_PropertyChanged and hides the error panel.
        /// </summary>
        public ObservableItemCollection<CustomScanModel> lstCustomScans
        {
            get => _lstCustomScans;
            set
            {
                _lstCustomScans = value;
                NotifyPropertyChanged(nameof(lstCustomScans));
                if (_lstCustomScans != null)
                {
                    _lstCustomScans.ItemChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
                    {
                        NotifyPropertyChanged(nameof(lstCustomScans));
                    };
                    _lstCustomScans.CollectionChanged += (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
                    {
                        NotifyPropertyChanged(nameof(lstCustomScans));
                    };
                }
            }
        }

        bool _pnlErrror_Visible;
        public bool pnlErrror_Visible
        {
            get =>_pnlErrror_Visible;
            set
            {
                _pnlErrror_Visible = value;
                NotifyPropertyChanged(nameof(pnlErrror_Visible));
            }
        }

        string _lblError_Text;
        public string lblError_Text
        {
            get=>_lblError_Text;
            set
            {
                _lblError_Text = value;
                NotifyPropertyChanged(nameof(lblError_Text));
            }
        }

        public ICommand btnRefresh_Click { get; set; }
        public ICommand btnAddScan_Click { get; set; }
        public ICommand btnEdit_Click { get; set; }
        public ICommand btnBack_Click { get; set; }
        public ICommand btnDelete_Click { get; set; }
        public ICommand btnScan_Click { get; set; }
        public ICommand btnErrorOK_Click { get; set; }
        /// <summary>
        /// Built with this VM's parent in Modal mode; its ScanSaved event is what triggers
        /// SaveScan.
        /// </summary>
        public CustomScansAddEditVM vmAddEdit { get; set; }
        public CustomScansVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmAddEdit = new CustomScansAddEditVM(parent, ViewMode.Modal);
            vmAddEdit.ScanSaved += VmAddEdit_ScanSaved;
            btnRefresh_Click = new CustomScansRefreshCommand(this);
	        btnAddScan_Click = new CustomScansAddScanCommand(this);
            btnEdit_Click = new CustomScansEditScanCommand(this);
            btnBack_Click = new CustomScansBackCommand(this);
            btnDelete_Click = new CustomScansDeleteCommand(this);
            btnScan_Click = new CustomScansStartScanCommand(this);
            // Only hides the panel; lblError_Text keeps its old text until the next failure
            // overwrites it.
            btnErrorOK_Click = new RelayCommand(() => { pnlErrror_Visible = false; });
            PropertyChanged += CustomScansVM_PropertyChanged;
        }

        /// <summary>
        /// Any lstCustomScans notification, whether from a reload or from inside the collection,
        /// clears a shown error.
        /// </summary>
        private void CustomScansVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(lstCustomScans))
            {
                pnlErrror_Visible = false;
            }
        }

        /// <summary>
        /// Stores the merged list first and then reloads it, so the page shows items rebuilt from
        /// storage.
        /// </summary>
        private void VmAddEdit_ScanSaved(object sender, CustomScanModel e)
        {
            SaveScan(e);
            GetScans();
        }

        /// <summary>
        /// Filled by GetScans. SaveScan and DeleteScan overwrite only its CustomScansSnapshot and
        /// send the whole packet back, so GetScans must have run before either of them.
        /// </summary>
        TaskSchedularCustomScanSettings<AVTaskSchedularSetting> _savedPacket = null;

        public override void PrepareToShow()
        {
            pnlErrror_Visible = false;
            GetScans();
        }

        private void GetScans()
        {
            FeaturesDataAccess da = new FeaturesDataAccess();
            _savedPacket = da.GetPolicies<TaskSchedularCustomScanSettings<AVTaskSchedularSetting>>(FeatureType.AntiVirusFeature, AVScanner.SubTypeCustomScanSnapshot);
            // The stored text for the packet's subtype replaces whatever GetPolicies put in
            // CustomScansSnapshot; a null result, as when nothing is stored, yields an empty list
            // below.
            _savedPacket.CustomScansSnapshot = NewtonsoftHelper.DeserializeObject<List<AVTaskSchedularSetting>>(_savedPacket.GetStored(_savedPacket.subtype));
            if (_savedPacket.CustomScansSnapshot == null)
            {
                lstCustomScans = new ObservableItemCollection<CustomScanModel>();
            }
            else
            {
                lstCustomScans = new ObservableItemCollection<CustomScanModel>(_savedPacket.CustomScansSnapshot.Select(s => CustomScanModel.FromDA(s)).ToList());
            }
        }

        private void SaveScan(CustomScanModel scan)
        {
            // Edits a copy so the bound collection stays untouched. Example: with A, B, C and a
            // saved scan carrying B's ID, the result is A, new B, C; an unknown ID gives A, B, C,
            // new scan.
            List<CustomScanModel> lstSnap = lstCustomScans.ToList();
            CustomScanModel old = lstSnap.FirstOrDefault(s => s.ID == scan.ID);
            if (old != null)
            {
                int index = lstSnap.IndexOf(old);
                lstSnap.Remove(old);
                lstSnap.Insert(index, scan);
            }
            else
            {
                lstSnap.Add(scan);
            }
            // The entire list is converted with ToDA and stored, not only the changed scan.
            _savedPacket.CustomScansSnapshot = lstSnap.Select(s=> s.ToDA()).ToList();

            FeaturesDataAccess da = new FeaturesDataAccess();
            da.SetPolicies(FeatureType.AntiVirusFeature, _savedPacket);

        }
        private void DeleteScan(CustomScanModel scan)
        {
            List<CustomScanModel> lstSnap = lstCustomScans.ToList();
            // Remove drops the first element equal to scan. A parameter that is not a
            // CustomScanModel arrives as null, nothing is removed, and the unchanged list is still
            // stored.
            lstSnap.Remove(scan);

            _savedPacket.CustomScansSnapshot = lstSnap.Select(s => s.ToDA()).ToList();

            FeaturesDataAccess da = new FeaturesDataAccess();
            da.SetPolicies(FeatureType.AntiVirusFeature, _savedPacket);
        }

        internal void AddScan()
        {
            // A null scan opens the add/edit view empty, and the current names are passed with it.
            vmAddEdit.SetScan(null, lstCustomScans.Select(s => s.Name).ToList());
            vmAddEdit.Show();
        }
        internal void EditScan(object parameter)
        {
            // The as cast turns any non-model parameter into null, which then makes the same
            // SetScan call as AddScan.
            vmAddEdit.SetScan(parameter as CustomScanModel, lstCustomScans.Select(s => s.Name).ToList());
            vmAddEdit.Show();
        }
        internal void Delete(object parameter)
        {
            DeleteScan(parameter as  CustomScanModel);
            GetScans();
        }
        /// <summary>
        /// The security page's NVM must be a SecurityPageVM, or the cast yields null and the call
        /// throws.
        /// </summary>
        internal void Back()
        {
            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmOverviewPage.Show();
        }
        internal void RunScans()
        {
            var scans = lstCustomScans.Where(s => s.IsChecked).ToList();
            // With nothing checked, the select message is shown and no request is sent.
            if (scans.Count == 0)
            {
                pnlErrror_Visible = true;
                lblError_Text = Resx("JID_MC_ERROR_CUSTOM_SCANS_SELECT");
                return;
            }
            FeaturesDataAccess da = new FeaturesDataAccess();
            bool res = true;

            foreach (var scan in lstCustomScans.Where(s => s.IsChecked))
            {
                // Each request gets a new GUID string and carries the scan ID as TaskID.
                AVScanRequestPacket pac = new AVScanRequestPacket(Guid.NewGuid().ToString());
                pac.TaskID = scan.ID;
                pac.SetCustomScanMode();
                // Because && short-circuits, once ScanNow returns false the remaining checked
                // scans are not requested, and one failure message covers all of them.
                res = res && da.ScanNow(FeatureType.AntiVirusFeature, scan.ID, pac.ToJson());
            }
            pnlErrror_Visible = !res;
            if (!res)
            {
                lblError_Text = Resx("JID_MC_ERROR_CUSTOM_SCANS_FAILED");
            }
        }
        internal void StartScan(object parameter)
        {
            // This is a direct cast, unlike the as in EditScan, so a parameter of another type
            // throws before anything is sent.
            CustomScanModel scan = (CustomScanModel)parameter;
            FeaturesDataAccess da = new FeaturesDataAccess();
            // EnableScan is cleared before the request and restored inside the action once ScanNow
            // returns, whatever its result. The action, the scan and the executing message all go
            // to Perform.
            scan.EnableScan = false;
            Perform(() =>
            {
                bool res = true;

                AVScanRequestPacket pac = new AVScanRequestPacket(Guid.NewGuid().ToString());
                pac.TaskID = scan.ID;
                pac.SetCustomScanMode();
                res = da.ScanNow(FeatureType.AntiVirusFeature, scan.ID, pac.ToJson());
                scan.EnableScan = true;
                pnlErrror_Visible = !res;
                if (!res)
                {
                    lblError_Text = Resx("JID_MC_ERROR_CUSTOM_SCANS_FAILED");
                }
            }, scan, Resx("JID_MC_MSG_EXECUTING"));
        }
    }

    /// <summary>
    /// Each command class below keeps the CustomScansVM it was built with and forwards
    /// ExecuteWithAuthorization to the matching method, passing the parameter where that method
    /// takes one.
    /// </summary>
    public class CustomScansAddScanCommand : BaseCommand
    {
        private readonly CustomScansVM vm;
        public CustomScansAddScanCommand(CustomScansVM _obj)
        {
            vm = _obj;
        }
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.AddScan();
        }
    }
    public class CustomScansEditScanCommand : BaseCommand
    {
        private readonly CustomScansVM vm;
        public CustomScansEditScanCommand(CustomScansVM _obj)
        {
            vm = _obj;
        }
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.EditScan(parameter);
        }
    }
    public class CustomScansBackCommand : BaseCommand
    {
        private readonly CustomScansVM vm;
        public CustomScansBackCommand(CustomScansVM _obj)
        {
            vm = _obj;
        }
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Back();
        }
    }
    public class CustomScansDeleteCommand : BaseCommand
    {
        private readonly CustomScansVM vm;
        public CustomScansDeleteCommand(CustomScansVM _obj)
        {
            vm = _obj;
        }
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Delete(parameter);
        }
    }

    public class CustomScansRefreshCommand : BaseCommand
    {
        private readonly CustomScansVM vm;
        public CustomScansRefreshCommand(CustomScansVM _obj)
        {
            vm = _obj;
        }
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Refresh();
        }
    }
    public class CustomScansStartScanCommand : BaseCommand
    {
        private readonly CustomScansVM vm;
        public CustomScansStartScanCommand(CustomScansVM _obj)
        {
            vm = _obj;
        }
        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.StartScan(parameter);
        }
    }
}
