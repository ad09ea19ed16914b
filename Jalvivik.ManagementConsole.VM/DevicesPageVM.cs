/*
 * Backs a devices page. It loads the local device and one page of the account's devices through
 * DevicesDataAccess, turns them into DeviceModel rows padded to six, and exposes panel visibility
 * flags and commands for the view to bind. Opening a row for editing clones it into deviceSelected
 * and builds two ViewSelectorVM menus: the device's suites, then the features of the chosen suite.
 * Changing the selection in those menus decides which panel and which FeatureOverviewReport are
 * shown. Renaming, soft deletes and invitations go back through DevicesDataAccess, and most of
 * these actions end by calling the base class Refresh or by changing the current page. The
 * _isRefresh and _last* fields carry the chosen tabs across a reload of a single device.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.VM
{
    public class DevicesPageVM : BaseVM
    {
        /// <summary>
        /// Rows per page. Every list shown is padded to this many rows with IsEmpty placeholders.
        /// It is also the page size sent to the service and the divisor in the page count.
        /// </summary>
        public const int PAGE_SIZE = 6;

        /// <summary>
        /// Clone of the last successful page returned by the service. Apply looks non-local devices
        /// up here by ID to get the full Device object it sends, so only devices on the current
        /// page can be found.
        /// </summary>
        private Jalvivik.ObjectModule.Devices.Devices lstDADevices;

        /// <summary>
        /// Like most properties here, the setter raises PropertyChanged only when the new value
        /// differs from the stored one.
        /// </summary>
        public List<ProfileModel> lstProfiles
        {
            get { return _lstProfiles; }
            set
            {
                if (value != _lstProfiles)
                {
                    _lstProfiles = value;
                    NotifyPropertyChanged(nameof(lstProfiles));
                }
            }
        }

        public DeviceModel LocalDevice
        {
            get { return _localDevice; }
            set
            {
                if (value != _localDevice)
                {
                    _localDevice = value;
                    NotifyPropertyChanged(nameof(LocalDevice));
                }
            }
        }

        public bool pnlDevicesList_Visible
        {
            get { return _pnlDevicesList_Visible; }
            set
            {
                if (value != _pnlDevicesList_Visible)
                {
                    _pnlDevicesList_Visible = value;
                    NotifyPropertyChanged(nameof(pnlDevicesList_Visible));
                }
            }
        }
        public bool pnlEditDevice_Visible
        {
            get { return _pnlEditDevice_Visible; }
            set
            {
                if (value != _pnlEditDevice_Visible)
                {
                    _pnlEditDevice_Visible = value;
                    NotifyPropertyChanged(nameof(pnlEditDevice_Visible));
                }
            }
        }
        public bool pnlEditDeviceExt_Visible
        {
            get { return _pnlEditDeviceExt_Visible; }
            set
            {
                if (value != _pnlEditDeviceExt_Visible)
                {
                    _pnlEditDeviceExt_Visible = value;
                    NotifyPropertyChanged(nameof(pnlEditDeviceExt_Visible));
                }
            }
        }
        public bool pnlEditDeviceProperties_Visible
        {
            get { return _pnlEditDeviceProperties_Visible; }
            set
            {
                if (value != _pnlEditDeviceProperties_Visible)
                {
                    _pnlEditDeviceProperties_Visible = value;
                    NotifyPropertyChanged(nameof(pnlEditDeviceProperties_Visible));
                }
            }
        }
        public bool pnlDevicesCount_Visible
        {
            get { return _pnlDevicesCount_Visible; }
            set
            {
                if (value != _pnlDevicesCount_Visible)
                {
                    _pnlDevicesCount_Visible = value;
                    NotifyPropertyChanged(nameof(pnlDevicesCount_Visible));
                }
            }
        }

        public ObservableCollection<DeviceModel> lstDevices
        {
            get { return _lstDevices; }
            set
            {
                if (value != _lstDevices)
                {
                    _lstDevices = value;
                    NotifyPropertyChanged(nameof(lstDevices));
                }
            }
        }

        public DeviceModel deviceSelected
        {
            get { return _deviceSelected; }
            set
            {
                if (value != _deviceSelected)
                {
                    _deviceSelected = value;
                    NotifyPropertyChanged(nameof(deviceSelected));
                }
            }
        }

        public int pagerDevices_TotalPages
        {
            get { return _pagerDevices_TotalPages; }
            set
            {
                if (value != _pagerDevices_TotalPages)
                {
                    _pagerDevices_TotalPages = value;
                    NotifyPropertyChanged(nameof(pagerDevices_TotalPages));
                }
            }
        }

        /// <summary>
        /// Changing the page reloads the list through Refresh before the change is announced. The
        /// constructors set it from the default 0 to 1, so a Refresh already runs during
        /// construction. Delete and DevicesReportLineClick step back a page through this setter
        /// instead of calling Refresh themselves.
        /// </summary>
        public int pagerDevices_CurrentPage
        {
            get { return _pagerDevices_CurrentPage; }
            set
            {
                if (value != _pagerDevices_CurrentPage)
                {
                    _pagerDevices_CurrentPage = value;
                    this.Refresh();
                    NotifyPropertyChanged(nameof(pagerDevices_CurrentPage));
                }
            }
        }

        public string lblUsedDevices_Text
        {
            get { return _lblUsedDevices_Text; }
            set
            {
                if (value != _lblUsedDevices_Text)
                {
                    _lblUsedDevices_Text = value;
                    NotifyPropertyChanged(nameof(lblUsedDevices_Text));
                }
            }
        }

        public string lblTotalDevices_Text
        {
            get { return _lblTotalDevices_Text; }
            set
            {
                if (value != _lblTotalDevices_Text)
                {
                    _lblTotalDevices_Text = value;
                    NotifyPropertyChanged(nameof(lblTotalDevices_Text));
                }
            }
        }

        public string imgSelectedProfile_Source
        {
            get { return _imgSelectedProfile_Source; }
            set
            {
                if (value != _imgSelectedProfile_Source)
                {
                    _imgSelectedProfile_Source = value;
                    NotifyPropertyChanged(nameof(imgSelectedProfile_Source));
                }
            }
        }

        public bool pnlAddDeviceButton_Visible
        {
            get { return _pnlAddDeviceButton_Visible; }
            set
            {
                if (value != _pnlAddDeviceButton_Visible)
                {
                    _pnlAddDeviceButton_Visible = value;
                    NotifyPropertyChanged(nameof(pnlAddDeviceButton_Visible));
                }
            }
        }

        public bool pnlAddDeviceForm_Visible
        {
            get { return _pnlAddDeviceForm_Visible; }
            set
            {
                if (value != _pnlAddDeviceForm_Visible)
                {
                    _pnlAddDeviceForm_Visible = value;
                    NotifyPropertyChanged(nameof(pnlAddDeviceForm_Visible));
                }
            }
        }

        public bool pnlDeviceLimit_Visible
        {
            get { return _pnlDeviceLimit_Visible; }
            set
            {
                if (value != _pnlDeviceLimit_Visible)
                {
                    _pnlDeviceLimit_Visible = value;
                    NotifyPropertyChanged(nameof(pnlDeviceLimit_Visible));
                }
            }
        }

        public bool pnlPager_visible
        {
            get { return _pnlPager_visible; }
            set
            {
                if (value != _pnlPager_visible)
                {
                    _pnlPager_visible = value;
                    NotifyPropertyChanged(nameof(pnlPager_visible));
                }
            }
        }

        public bool pnlNotLoggedIn_Visible
        {
            get { return _pnlNotLoggedIn_Visible; }
            set
            {
                if (value != _pnlNotLoggedIn_Visible)
                {
                    _pnlNotLoggedIn_Visible = value;
                    NotifyPropertyChanged(nameof(pnlNotLoggedIn_Visible));
                }
            }
        }

        public bool pnlSignedOut_Visible
        {
            get { return _pnlSignedOut_Visible; }
            set
            {
                if (value != _pnlSignedOut_Visible)
                {
                    _pnlSignedOut_Visible = value;
                    NotifyPropertyChanged(nameof(pnlSignedOut_Visible));
                }
            }
        }

        public ViewSelectorVM DeviceSuiteMenu
        {
            get { return _DeviceSuiteMenu; }
            set
            {
                if (value != _DeviceSuiteMenu)
                {
                    _DeviceSuiteMenu = value;
                    NotifyPropertyChanged(nameof(DeviceSuiteMenu));
                }
            }
        }

        public ViewSelectorVM DeviceFeatureMenu
        {
            get { return _DeviceFeatureMenu; }
            set
            {
                if (value != _DeviceFeatureMenu)
                {
                    _DeviceFeatureMenu = value;
                    NotifyPropertyChanged(nameof(DeviceFeatureMenu));
                }
            }
        }

        public FeatureOverviewReport SelectedFeatureReport
        {
            get { return _selectedFeatureReport; }
            set
            {
                if (value != _selectedFeatureReport)
                {
                    _selectedFeatureReport = value;
                    NotifyPropertyChanged(nameof(SelectedFeatureReport));
                }
            }
        }

        public bool pnlDeviceChartData_Show
        {
            get { return _pnlDeviceChartData_Show; }
            set
            {
                if (value != _pnlDeviceChartData_Show)
                {
                    _pnlDeviceChartData_Show = value;
                    NotifyPropertyChanged(nameof(pnlDeviceChartData_Show));
                }
            }
        }

        public bool pnlDeviceChartDataNotAvailable_Show
        {
            get { return _pnlDeviceChartDataNotAvailable_Show; }
            set
            {
                if (value != _pnlDeviceChartDataNotAvailable_Show)
                {
                    _pnlDeviceChartDataNotAvailable_Show = value;
                    NotifyPropertyChanged(nameof(pnlDeviceChartDataNotAvailable_Show));
                }
            }
        }

        public bool pnlRemoteDevicesFailed_Visible
        {
            get { return _pnlRemoteDevicesFailed_Visible; }
            set
            {
                if (value != _pnlRemoteDevicesFailed_Visible)
                {
                    _pnlRemoteDevicesFailed_Visible = value;
                    NotifyPropertyChanged(nameof(pnlRemoteDevicesFailed_Visible));
                }
            }
        }

        /// <summary>
        /// Its command calls Delete with the parameter's string form. GetDevicesListDA gives this
        /// command to every list row, while LocalDevice is given btnDelete_Click instead.
        /// </summary>
        public ManagedExecutableUI BtnDelete
        {
            get { return _BtnDelete; }
            set
            {
                if (value != _BtnDelete)
                {
                    _BtnDelete = value;
                    NotifyPropertyChanged(nameof(BtnDelete));
                }
            }
        }

        private bool _pnlDeviceChartData_Show;
        private bool _pnlDeviceChartDataNotAvailable_Show;
        private FeatureOverviewReport _selectedFeatureReport;
        private ViewSelectorVM _DeviceSuiteMenu;
        private ViewSelectorVM _DeviceFeatureMenu;

        private bool _pnlRemoteDevicesFailed_Visible;
        ManagedExecutableUI _BtnDelete;
        private readonly ICommand _btnEdit_Click;
        private readonly ICommand _btnMarkForDelete_Click;
        private readonly ICommand _btnDelete_Click;
        private readonly ICommand _btnDeleteCancel_Click;
        private readonly ICommand _btnAdd_Click;
        private readonly ICommand _btnSelectProfile_Click;
        private readonly ICommand _btnApply_Click;
        ManagedExecutableUI _btnApply;
        private readonly ICommand _btnCancel_Click;
        private readonly ICommand _btnMyAccount_Click;
        private readonly ICommand _btnSignIn_Click;
        private readonly ICommand _btnBack_Click;
        private readonly ICommand _btnExtEdit_Click;
        private readonly ICommand _btnExtBack_Click;
        private readonly ICommand _btnDeviceReportLine_Click;
        private readonly ICommand _BtnRefreshEditDevice_Click;

        public ICommand btnEdit_Click => _btnEdit_Click;
        public ICommand btnMarkForDelete_Click => _btnMarkForDelete_Click;
        public ICommand btnDelete_Click => _btnDelete_Click;
        public ICommand btnDeleteCancel_Click => _btnDeleteCancel_Click;
        public ICommand btnAdd_Click => _btnAdd_Click;
        public ICommand btnSelectProfile_Click => _btnSelectProfile_Click;
        public ICommand btnApply_Click => _btnApply_Click;
        /// <summary>
        /// Wraps Apply, in the same way that BtnDelete wraps Delete.
        /// </summary>
        public ManagedExecutableUI btnApply
        {
            get { return _btnApply; }
            set
            {
                if (value != _btnApply)
                {
                    _btnApply = value;
                    NotifyPropertyChanged(nameof(btnApply));
                }
            }
        }
        public ICommand btnCancel_Click => _btnCancel_Click;
        public ICommand btnMyAccount_Click => _btnMyAccount_Click;
        public ICommand btnSignIn_Click => _btnSignIn_Click;
        public ICommand btnBack_Click => _btnBack_Click;
        /// <summary>
        /// Settable, unlike the other commands. Both constructors assign it a RelayCommand that
        /// asks for the local device to be reloaded.
        /// </summary>
        public ICommand BtnRefreshLocalDevice_Click { get; set; }
        public ICommand btnExtEdit_Click => _btnExtEdit_Click;
        public ICommand btnExtBack_Click => _btnExtBack_Click;
        public ICommand btnDeviceReportLine_Click => _btnDeviceReportLine_Click;
        public ICommand BtnRefreshEditDevice_Click => _BtnRefreshEditDevice_Click;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged. Add sets
        /// it after each invitation attempt.
        /// </summary>
        public bool InvitationStatus
        {
            get { return _invitationStatus; }
            set
            {
                _invitationStatus = value;
                NotifyPropertyChanged(nameof(InvitationStatus));
            }
        }

        public string InvitationStatusMessage
        {
            get { return _invitationStatusMessage; }
            set
            {
                _invitationStatusMessage = value;
                NotifyPropertyChanged(nameof(InvitationStatusMessage));
            }
        }

        /// <summary>
        /// Replaced with a new model on show, on refresh and after each invitation. AddCanExecute
        /// reads its HasErrors.
        /// </summary>
        public NewDeviceModel NewDevice
        {
            get { return _newDevice; }
            set
            {
                _newDevice = value;
                NotifyPropertyChanged(nameof(NewDevice));
            }
        }

        private int _pagerDevices_CurrentPage;
        private int _pagerDevices_TotalPages;
        private ObservableCollection<DeviceModel> _lstDevices;
        private List<ProfileModel> _lstProfiles;
        private bool _pnlDevicesList_Visible;
        private bool _pnlEditDevice_Visible;
        private bool _pnlEditDeviceExt_Visible;
        private bool _pnlEditDeviceProperties_Visible;
        private DeviceModel _deviceSelected;
        private string _lblUsedDevices_Text;
        private string _lblTotalDevices_Text;
        private string _imgSelectedProfile_Source;
        private bool _pnlAddDeviceForm_Visible;
        private bool _pnlAddDeviceButton_Visible;
        private bool _pnlDeviceLimit_Visible;
        private bool _invitationStatus;
        private string _invitationStatusMessage;
        private bool _pnlPager_visible;
        private bool _pnlNotLoggedIn_Visible;
        private bool _pnlSignedOut_Visible;
        private bool _pnlDevicesCount_Visible;
        private DeviceModel _localDevice;
        private bool _lblModelSaved_Visible;

        public bool lblModelSaved_Visible
        {
            get { return _lblModelSaved_Visible; }
            set
            {
                if (value != _lblModelSaved_Visible)
                {
                    _lblModelSaved_Visible = value;
                    NotifyPropertyChanged(nameof(lblModelSaved_Visible));
                }
            }
        }
        private readonly DevicesDataAccess _da;
        /// <summary>
        /// One-shot flag. RefreshLocalDeviceExecute sets it, and PrepareToRefresh passes it to
        /// GetDevicesListDA and then clears it, so only the next refresh asks for a fresh local
        /// device.
        /// </summary>
        private bool _isRefershButtonClicked = false;
        private NewDeviceModel _newDevice;
        /// <summary>
        /// Snapshot of the suite and feature tabs that were selected, taken by Edit when isRefresh
        /// is true. BuildSuiteTabs and BuildSubMenuFromDeviceFeatures use it to select the same
        /// tabs again while _isRefresh is set.
        /// </summary>
        private bool _lastSuite;
        private bool _lastFeature;
        private SuiteTypeTag _lastSuiteTag;
        private bool _lastSuiteIsProperies;
        private Type _lastFeatureType;
        private bool _isRefresh;
        /// <summary>
        /// Set by a successful Apply. ExtGoBack reloads the list only when this is set.
        /// </summary>
        private bool _appliedChanges;

        /// <summary>
        /// Wires every command to this instance, creates the data access object, and builds the six
        /// avatar choices from the assets folder. Setting the page to 1 here triggers a Refresh
        /// before lstProfiles is assigned.
        /// </summary>
        public DevicesPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _da = new DevicesDataAccess();
            // The command parameter is expected to be a device ID. p.ToString() throws if the
            // parameter is null.
            _BtnDelete = new ManagedExecutableUI((p) =>
            {
                Delete(p.ToString());
            });

            _btnApply = new ManagedExecutableUI((parameter) =>
            {
                Apply();
            });

            _btnEdit_Click = new DevicesPageEditCommand(this);
            _btnMarkForDelete_Click = new DevicesPageMarkForDelete(this);
            _btnDelete_Click = new DevicesPageDeleteCommand(this);
            _btnDeleteCancel_Click = new DevicesPageDeleteCancelCommand(this);
            // Add can run only while a NewDevice exists and has no validation errors.
            _btnAdd_Click = new RelayCommand(Add, AddCanExecute);
            _btnSelectProfile_Click = new DevicesPageSelectProfileCommand(this);
            _btnApply_Click = new DevicesPageApplyCommand(this);
            _btnCancel_Click = new DevicesPageCancelCommand(this);
            _btnMyAccount_Click = new DevicesPageMyAccountCommand(this);
            _btnSignIn_Click = new DevicesPageSignInCommand(this);
            _btnBack_Click = new DevicesPageGoBackCommand(this);
            _btnExtEdit_Click = new DevicesPageExtEditCommand(this);
            _btnExtBack_Click = new DevicesPageExtBackCommand(this);
            _btnDeviceReportLine_Click = new DevicesReportLineClick(this);
            _BtnRefreshEditDevice_Click = new DevicesReportEditRefresh(this);
            _invitationStatus = false;
            BtnRefreshLocalDevice_Click = new RelayCommand(RefreshLocalDeviceExecute);

            string assetsFolder = Directories.GetAssetsFolder();

            // The field starts at 0, so this assignment runs the setter's Refresh.
            pagerDevices_CurrentPage = 1;
            lstProfiles = new List<ProfileModel>()
            {
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-adult-male.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-adult-female.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-teen-male.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-teen-female.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-kid-male.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-kid-female.png") },
            };
        }

        /// <summary>
        /// Same setup as the other constructor, but the view is also passed to the base class.
        /// </summary>
        public DevicesPageVM(BaseView view, BaseVM parent) : base(view, parent, ViewMode.View)
        {
            _da = new DevicesDataAccess();
            _BtnDelete = new ManagedExecutableUI((p) =>
            {
                Delete(p.ToString());
            });

            _btnApply = new ManagedExecutableUI((parameter) =>
            {
                Apply();
            });

            _btnEdit_Click = new DevicesPageEditCommand(this);
            _btnMarkForDelete_Click = new DevicesPageMarkForDelete(this);
            _btnDelete_Click = new DevicesPageDeleteCommand(this);
            _btnDeleteCancel_Click = new DevicesPageDeleteCancelCommand(this);
            _btnAdd_Click = new RelayCommand(Add, AddCanExecute);
            _btnSelectProfile_Click = new DevicesPageSelectProfileCommand(this);
            _btnApply_Click = new DevicesPageApplyCommand(this);
            _btnCancel_Click = new DevicesPageCancelCommand(this);
            _btnMyAccount_Click = new DevicesPageMyAccountCommand(this);
            _btnSignIn_Click = new DevicesPageSignInCommand(this);
            _btnBack_Click = new DevicesPageGoBackCommand(this);
            _btnExtEdit_Click = new DevicesPageExtEditCommand(this);
            _btnExtBack_Click = new DevicesPageExtBackCommand(this);
            _btnDeviceReportLine_Click = new DevicesReportLineClick(this);
            _BtnRefreshEditDevice_Click = new DevicesReportEditRefresh(this);
            _invitationStatus = false;
            BtnRefreshLocalDevice_Click = new RelayCommand(RefreshLocalDeviceExecute);

            string assetsFolder = Directories.GetAssetsFolder();

            pagerDevices_CurrentPage = 1;
            lstProfiles = new List<ProfileModel>()
            {
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-adult-male.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-adult-female.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-teen-male.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-teen-female.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-kid-male.png") },
                new ProfileModel() { Source = Path.Combine(assetsFolder, "avatar-kid-female.png") },
            };
        }

        /// <summary>
        /// Sets the flag before Refresh, so that PrepareToRefresh reads it as true and passes it on
        /// to GetLocalDevice.
        /// </summary>
        private void RefreshLocalDeviceExecute()
        {
            _isRefershButtonClicked = true;
            Refresh();
        }

        /// <summary>
        /// Drops the device rows while the page is hidden. PrepareToShow loads them again.
        /// </summary>
        public override void PrepareToHide()
        {
            lstDevices = null;
        }

        /// <summary>
        /// Reports a visit to the devices page through FeaturesDataAccess. It keeps the add button
        /// hidden until a list load succeeds.
        /// </summary>
        public override void InitializePage()
        {
            FeaturesDataAccess _featuresDataAccess = new FeaturesDataAccess();
            _featuresDataAccess.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages, DevicesEvent.UserVisitedDevicesPage.ToString());
            pnlAddDeviceButton_Visible = false;
        }

        /// <summary>
        /// Hides the temporary panels, reloads the list, then points deviceSelected at the matching
        /// object from the new data. It always returns true.
        /// </summary>
        public override bool PrepareToRefresh()
        {
            pnlRemoteDevicesFailed_Visible = false;
            pnlAddDeviceForm_Visible = false;
            pnlDeviceLimit_Visible = false;
            lblModelSaved_Visible = false;

            GetDevicesListDA(_isRefershButtonClicked);
            _isRefershButtonClicked = false;

            // Keep the selected device
            if (deviceSelected != null)
            {
                // deviceSelected is about to be replaced, so the handler is removed from the old
                // instance.
                deviceSelected.PropertyChanged -= DeviceSelected_PropertyChanged;

                // LocalDevice is held apart from lstDevices, so it is checked first. Otherwise the
                // ID is looked up in the new page, and the result is null when that device is no
                // longer on it.
                if (LocalDevice.ID == deviceSelected.ID)
                    deviceSelected = LocalDevice;
                else
                    deviceSelected = lstDevices.Where(d => d.ID == deviceSelected.ID).FirstOrDefault();
            }
            InvitationStatusMessage = string.Empty;
            // Starts a blank invitation form.
            NewDevice = new NewDeviceModel();
            return true;
        }

        /// <summary>
        /// Resets to page 1 with the list panel as the only one open, then loads. If the page was
        /// not already 1, its setter has already called Refresh before this explicit load runs.
        /// </summary>
        public override void PrepareToShow()
        {
            pnlRemoteDevicesFailed_Visible = false;
            pagerDevices_CurrentPage = 1;
            lblModelSaved_Visible = false;
            pnlDevicesList_Visible = false;
            pnlEditDevice_Visible = false;
            pnlEditDeviceExt_Visible = false;
            pnlAddDeviceButton_Visible = false;
            pnlAddDeviceForm_Visible = false;
            pnlDeviceLimit_Visible = false;
            NewDevice = new NewDeviceModel();
            GetDevicesListDA();
            pnlDevicesList_Visible = true;
        }

        /// <summary>
        /// Fills LocalDevice and lstDevices and sets the pager and list panels. Any exception is
        /// logged and swallowed, and whatever was set before the failure stays as it is.
        /// </summary>
        private void GetDevicesListDA(bool refreshLocalDevice = false)
        {
            try
            {
                // While the properties editor is open, LocalDevice keeps its current object.
                // ExtGoBack hides that panel before it refreshes, so the local device is reloaded
                // on the way back.
                if (!pnlEditDeviceProperties_Visible)
                    GetLocalDevice(refreshLocalDevice);

                // When authorization is required and there is no authenticated account, it shows
                // the not-logged-in panel with six empty rows and returns without calling the
                // service.
                if (IsAuthorizationRequired)
                {
                    var authInfo = InteractivityVM.Instance.AccountInfo;
                    if (authInfo == null || !authInfo.Authenticated)
                    {
                        pnlAddDeviceButton_Visible = false;
                        pnlAddDeviceForm_Visible = false;
                        pnlPager_visible = false;
                        pnlDevicesCount_Visible = false;
                        pnlSignedOut_Visible = false;

                        pnlNotLoggedIn_Visible = true;
                        var list = new List<DeviceModel>();
                        for (int i = 0; i < DevicesPageVM.PAGE_SIZE; i++)
                        {
                            list.Add(new DeviceModel { IsEmpty = true });
                        }
                        lstDevices = new ObservableCollection<DeviceModel>(list);
                        return;
                    }
                }
                pnlSignedOut_Visible = false;
                pnlNotLoggedIn_Visible = false;

                // pageNumber is zero-based, but pageNumber + 1 is what gets sent, so the service
                // receives the 1-based page. For example, page 2 becomes 1 here and 2 in the
                // request.
                int pageNumber = pagerDevices_CurrentPage - 1;
                int recordsPerPage = DevicesPageVM.PAGE_SIZE;
                int totalDevices = 0;
                string response = _da.List(GlobalVar.ProductID, DeviceType.All, true, recordsPerPage, pageNumber + 1);

                // An empty response counts as a failed call: six placeholders and the failure
                // panel are shown.
                if (string.IsNullOrEmpty(response))
                {
                    var list = new List<DeviceModel>();
                    for (int i = 0; i < DevicesPageVM.PAGE_SIZE; i++)
                    {
                        list.Add(new DeviceModel { IsEmpty = true });
                    }
                    lstDevices = new ObservableCollection<DeviceModel>(list);
                    pnlRemoteDevicesFailed_Visible = true;
                    return;
                }
                pnlRemoteDevicesFailed_Visible = false;

                DevicesPacket packet = new DevicesPacket(response);
                Jalvivik.ObjectModule.Devices.Devices devices = packet.Get();
                // An unsuccessful packet returns early, and the previous list and pager values
                // stay unchanged.
                if (devices == null || !devices.IsSuccess)
                    return;

                totalDevices = devices.TotalResults;
                // The clone is kept for Apply before Clear empties the original object.
                lstDADevices = devices.Clone();
                var l = GetUIListFromDAList(devices.DevicesList);
                devices.Clear();

                // Ceiling division. 13 devices at 6 per page give (13 + 5) / 6 = 3 pages, and 0
                // devices give 0 pages.
                pagerDevices_TotalPages = (totalDevices + recordsPerPage - 1) / recordsPerPage;

                foreach (var item in l)
                {
                    // Only real devices are flagged IsViewing. The placeholders added next are
                    // not.
                    item.IsViewing = true;
                }

                // With 4 devices on the page, two IsEmpty rows are appended to make six.
                while (l.Count < DevicesPageVM.PAGE_SIZE)
                {
                    l.Add(new DeviceModel { IsEmpty = true });
                }

                // Every row gets the row commands, placeholders included. Delete on list rows goes
                // through BtnDelete.Command, which calls Delete with the ID.
                foreach (var item in l)
                {
                    item.btnEdit_Click = btnEdit_Click;
                    item.btnMarkForDelete_Click = btnMarkForDelete_Click;
                    item.btnDelete_Click = this.BtnDelete.Command;
                    item.btnDeleteCancel_Click = btnDeleteCancel_Click;
                }

                lstDevices = new ObservableCollection<DeviceModel>(l);

                pnlAddDeviceButton_Visible = true;

                // The pager is shown only when there is more than one page.
                if (pagerDevices_TotalPages > 1)
                    pnlPager_visible = true;

                pnlDevicesCount_Visible = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex);
            }
        }

        /// <summary>
        /// Builds LocalDevice from the service packet. It is always Editable, whatever its device
        /// type. A null Device in the packet throws, and the try block in GetDevicesListDA catches
        /// it.
        /// </summary>
        private void GetLocalDevice(bool refreshLocalDevice)
        {
            DevicePacket localDevicePacket = new DevicePacket(_da.GetLocalDevice(refreshLocalDevice));
            LocalDevice = new DeviceModel()
            {
                btnEdit_Click = btnEdit_Click,
                btnMarkForDelete_Click = btnMarkForDelete_Click,
                btnDelete_Click = btnDelete_Click,
                btnDeleteCancel_Click = btnDeleteCancel_Click,
                ID = localDevicePacket.Device.DeviceID,
                lblDeviceName_Text = localDevicePacket.Device.Name,
                lblDeviceType_Text = localDevicePacket.Device.DeviceType.ToString(),
                imgProfileImage_Source = FileCache.GetCachedPath(localDevicePacket.Device.ImageURL),
                lblInstalledProducts_Text = localDevicePacket.Device.InstalledProducts,
                lblVersion_Text = DeviceModel.GetVersionFromBuildNumber(localDevicePacket.Device.BuildNumber),
                SecuredStatus = DeviceModel.StatusFromDA(localDevicePacket.Device.Stat),
                BlinkStatusIndicator = localDevicePacket.Device.Blink,
                Editable = true,
                DeviceReport = OverviewReportToDeviceFeatures(localDevicePacket.Device.OverViewReport, localDevicePacket.Device.Name, FileCache.GetCachedPath(localDevicePacket.Device.ImageURL))
            };
        }

        /// <summary>
        /// Maps service devices to rows. Only Thin and ThinPlus devices are editable, and
        /// IsDeletable comes from the service.
        /// </summary>
        private List<DeviceModel> GetUIListFromDAList(List<Device> devicesList)
        {
            return devicesList.Select(d => new DeviceModel()
            {
                imgProfileImage_Source = FileCache.GetCachedPath(d.ImageURL),
                lblDeviceName_Text = d.Name,
                lblDeviceType_Text = d.DeviceType.ToString(),
                ID = d.DeviceID,
                lblInstalledProducts_Text =
                d.InstalledProducts,
                lblVersion_Text = DeviceModel.GetVersionFromBuildNumber(d.BuildNumber),
                SecuredStatus = DeviceModel.StatusFromDA(d.Stat),
                IsDeletable = d.Deletable,
                BlinkStatusIndicator = d.Blink,
                Editable = d.DeviceType == DeviceType.Thin || d.DeviceType == DeviceType.ThinPlus,
                DeviceReport = OverviewReportToDeviceFeatures(d.OverViewReport, d.Name, FileCache.GetCachedPath(d.ImageURL))
            }).ToList();
        }

        /// <summary>
        /// Turns the service's list of (suite tag, feature map) pairs into DeviceSuite keys that
        /// map to FeatureTypeBaseClass keys with their reports. Features that map to
        /// FeatureTypeUnknown are dropped.
        /// </summary>
        public Dictionary<DeviceSuite, Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>> OverviewReportToDeviceFeatures(List<KeyValuePair<SuiteTypeTag, Dictionary<FeatureType, OverviewItem>>> report, string deviceName, string profileUrl)
        {
            Dictionary<DeviceSuite, Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>> deviceFeatures = new Dictionary<DeviceSuite, Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>>();
            if (report != null)
            {
                foreach (var key in report)
                {
                    Dictionary<FeatureTypeBaseClass, FeatureOverviewReport> tempReport = new Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>();
                    foreach (var key2 in key.Value)
                    {
                        FeatureTypeBaseClass feature = FromFeatureTypeToClass(key2.Key);
                        if (!(feature is FeatureTypeUnknown))
                            tempReport.Add(feature, FeatureOverviewReport.FromDA(key2.Value, deviceName, profileUrl, btnDeviceReportLine_Click));
                    }

                    DeviceSuite temp = new DeviceSuite(key.Key);
                    deviceFeatures.Add(temp, tempReport);
                }
            }
            // A parameterless DeviceSuite with a null feature map is always appended, even when
            // report is null. Every device therefore has at least one suite tab.
            deviceFeatures.Add(new DeviceSuite(), null);
            return deviceFeatures;
        }

        /// <summary>
        /// Only seven feature types map to concrete classes: AntiVirus, Tuneup, Vulnerability,
        /// Backup and the three SA variants. Everything else becomes FeatureTypeUnknown. A new
        /// instance is created on each call, so the feature menu is restored by type rather than by
        /// instance.
        /// </summary>
        private FeatureTypeBaseClass FromFeatureTypeToClass(FeatureType feature)
        {
            switch (feature)
            {
                case FeatureType.Overview:
                    return new FeatureTypeUnknown();
                case FeatureType.Protect:
                    return new FeatureTypeUnknown();
                case FeatureType.AntiVirusFeature:
                    return new AntiVirusFeatureType();
                case FeatureType.PrivacyShield:
                case FeatureType.WebSafety:
                case FeatureType.MobileSecurity:
                case FeatureType.myKidsFeature:
                case FeatureType.AdvancedFirewall:
                case FeatureType.AntiSpam:
                case FeatureType.AntiPhishing:
                case FeatureType.Services:
                    return new FeatureTypeUnknown();
                case FeatureType.TuneupFeature:
                    return new TuneupFeatureType();
                case FeatureType.VulnerabilityFeature:
                    return new VulnerabilityFeatureType();
                case FeatureType.BackupFeature:
                    return new BackupFeatureType();
                case FeatureType.DevicesList:
                case FeatureType.DeviceFeature:
                case FeatureType.DetectionResponse:
                case FeatureType.License:
                case FeatureType.Account:
                case FeatureType.Researcher:
                    return new FeatureTypeUnknown();
                case FeatureType.VulnerabilitySAFeature:
                    return new VulnerabilitySAFeatureType();
                case FeatureType.TuneupSAFeature:
                    return new TuneupSAFeatureType();
                case FeatureType.BackupSAFeature:
                    return new BackupSAFeatureType();
                default:
                    return new FeatureTypeUnknown();
            }
        }

        /// <summary>
        /// A null parameter opens the add-device form instead of the editor. Otherwise the row is
        /// cloned into deviceSelected and the suite tabs are built from its report.
        /// </summary>
        internal void Edit(object param, bool isRefresh)
        {
            if (param == null)
            {
                pnlAddDeviceButton_Visible = false;
                pnlAddDeviceForm_Visible = true;
                pnlDeviceLimit_Visible = false;
                return;
            }
            // Rows that are not editable are ignored. The cast throws if the parameter is not a
            // DeviceModel.
            if (!((DeviceModel)param).Editable)
                return;

            // Editing works on a Clone of the row, and Apply later copies the name and image from
            // it.
            deviceSelected = ((DeviceModel)param)?.Clone();

            // Dealing with subscription modification
            if (deviceSelected != null)
            {
                deviceSelected.PropertyChanged -= DeviceSelected_PropertyChanged;
            }
            // Removing the handler first and then adding it leaves exactly one subscription on the
            // clone.
            deviceSelected.PropertyChanged += DeviceSelected_PropertyChanged;

            // Flags the avatar whose Source equals the device image.
            foreach (var item in lstProfiles)
            {
                if (item.Source == deviceSelected.imgProfileImage_Source)
                    item.IsSelected = true;
            }

            // Placeholder rows never open the editor.
            if (!deviceSelected.IsEmpty)
            {
                pnlDevicesList_Visible = false;
                pnlEditDevice_Visible = true;
                // When reopening after a device reload, the current suite and feature tabs are
                // recorded before BuildSuiteTabs replaces both menus.
                if (isRefresh)
                {
                    _isRefresh = true;
                    // Save the selected suite tab
                    DeviceSuite ds = DeviceSuiteMenu.SelectedView as DeviceSuite;
                    if (ds != null)
                    {
                        _lastSuite = true;
                        _lastSuiteTag = ds.Tag;
                        _lastSuiteIsProperies = ds.IsProperties;
                    }
                    else
                        _lastSuite = false;

                    // Save the selected feature tab
                    FeatureTypeBaseClass df = DeviceFeatureMenu.SelectedView as FeatureTypeBaseClass;
                    if (df != null)
                    {
                        _lastFeature = true;
                        _lastFeatureType = df.GetType();
                    }
                    else
                        _lastFeature = false;
                }
                BuildSuiteTabs(deviceSelected.DeviceReport);
            }
        }

        /// <summary>
        /// Replaces the suite menu. The old menu's handler is removed so it stops driving the
        /// panels. The new handler is attached before a tab is selected, and the handler reacts to
        /// SelectedView changes.
        /// </summary>
        private void BuildSuiteTabs(Dictionary<DeviceSuite, Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>> deviceReport)
        {
            if (DeviceSuiteMenu != null)
                DeviceSuiteMenu.PropertyChanged -= DeviceSuiteMenu_PropertyChanged;

            foreach (var key in deviceReport.Keys)
            {
                key.IsSelected = false;
            }

            var views = deviceReport.Keys.ToArray();
            DeviceSuiteMenu = new ViewSelectorVM(this, null, views);
            DeviceSuiteMenu.PropertyChanged += DeviceSuiteMenu_PropertyChanged;
            if (_isRefresh && _lastSuite)
            {
                // Restores either the properties suite, when the last one was the properties
                // suite, or the suite whose Tag matches the saved one.
                var suiteToSelect = DeviceSuiteMenu.Views.FirstOrDefault(v => ((v as DeviceSuite).IsProperties && _lastSuiteIsProperies) || (v as DeviceSuite).Tag == _lastSuiteTag) as DeviceSuite;
                if (suiteToSelect != null)
                    suiteToSelect.IsSelected = true;
                else
                {
                    // No matching suite exists, so the first tab is chosen and the restore ends.
                    DeviceSuiteMenu.Views.First().IsSelected = true;
                    _isRefresh = false;
                }
            }
            else
            {
                DeviceSuiteMenu.Views.First().IsSelected = true;
                _isRefresh = false;
            }
        }

        /// <summary>
        /// The properties suite shows the properties panel and ends any restore. Any other suite
        /// shows the extended panel and builds its feature menu.
        /// </summary>
        private void DeviceSuiteMenu_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedView")
            {
                if (DeviceSuiteMenu.SelectedView != null)
                {
                    DeviceSuite ds = DeviceSuiteMenu.SelectedView as DeviceSuite;
                    if (ds.IsProperties)
                    {
                        pnlEditDeviceExt_Visible = false;
                        pnlEditDeviceProperties_Visible = true;
                        _isRefresh = false;
                    }
                    else
                    {
                        pnlEditDeviceExt_Visible = true;
                        pnlEditDeviceProperties_Visible = false;
                        // The selected DeviceSuite is itself a key of deviceSelected.DeviceReport,
                        // because the menu was built from that dictionary's keys.
                        BuildSubMenuFromDeviceFeatures(deviceSelected.DeviceReport[ds]);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the feature menu in the same way as BuildSuiteTabs. An empty feature map leaves
        /// nothing selected. _isRefresh is cleared at the end, so the saved tabs are applied only
        /// once.
        /// </summary>
        private void BuildSubMenuFromDeviceFeatures(Dictionary<FeatureTypeBaseClass, FeatureOverviewReport> deviceFeatures)
        {
            if (DeviceFeatureMenu != null)
                DeviceFeatureMenu.PropertyChanged -= DeviceFeatureMenu_PropertyChanged;

            foreach (var key in deviceFeatures.Keys)
            {
                key.IsSelected = false;
            }

            var views = deviceFeatures.Keys.ToArray();
            DeviceFeatureMenu = new ViewSelectorVM(this, null, views);
            DeviceFeatureMenu.PropertyChanged += DeviceFeatureMenu_PropertyChanged;
            if (_isRefresh && _lastFeature)
            {
                // Matched by runtime type, because the report's feature keys are new instances
                // after each reload.
                var featureToSelect = DeviceFeatureMenu.Views.FirstOrDefault(f => f.GetType() == _lastFeatureType) as FeatureTypeBaseClass;
                if (featureToSelect != null)
                    featureToSelect.IsSelected = true;
                else if (views.Length > 0)
                    DeviceFeatureMenu.Views.First().IsSelected = true;
            }
            else if (views.Length > 0)
            {
                DeviceFeatureMenu.Views.First().IsSelected = true;
            }
            _isRefresh = false;
        }

        /// <summary>
        /// Shows the report for the selected suite and feature. The chart panel appears only for
        /// Backup and BackupSA, and the not-available panel appears when the report has no
        /// ChartData.
        /// </summary>
        private void DeviceFeatureMenu_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedView")
            {
                if (DeviceFeatureMenu.SelectedView != null)
                {
                    DeviceSuite ds = DeviceSuiteMenu.SelectedView as DeviceSuite;
                    FeatureOverviewReport selectedReport = deviceSelected.DeviceReport[ds][DeviceFeatureMenu.SelectedView as FeatureTypeBaseClass];

                    SelectedFeatureReport = selectedReport;
                    pnlDeviceChartData_Show = DeviceFeatureMenu.SelectedView is BackupFeatureType || DeviceFeatureMenu.SelectedView is BackupSAFeatureType;
                    pnlDeviceChartDataNotAvailable_Show = (SelectedFeatureReport.ChartData == null);
                }
            }
        }

        /// <summary>
        /// Any edit to the cloned device hides the saved label.
        /// </summary>
        private void DeviceSelected_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            lblModelSaved_Visible = false;
        }

        /// <summary>
        /// Sends an invitation for the typed email and device type. A device type string that does
        /// not parse into DeviceType sets the status to false without calling the service.
        /// </summary>
        internal void Add()
        {
            try
            {
                DevicesDataAccess da = new DevicesDataAccess();
                if (Enum.TryParse(_newDevice.lstDeviceType_Value, out DeviceType deviceType))
                    InvitationStatus = da.Invite(_newDevice.txtEmail_Text, deviceType);
                else
                    InvitationStatus = false;
                // These run whenever Invite returns, whether it succeeded or not: the form closes
                // and a blank model replaces it.
                pnlAddDeviceButton_Visible = true;
                pnlAddDeviceForm_Visible = false;
                NewDevice = new NewDeviceModel();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error – " + ex);
                InvitationStatus = false;
            }
            finally
            {
                // Runs in finally, so the message always matches the final status, including after
                // an exception.
                InvitationStatusMessage = InvitationStatus ? Resx("JID_MCD_MSG_DEVICE_INVITATION_SENT") : Resx("JID_MCD_MSG_DEVICE_INVITATION_FAILED");
            }
        }

        private bool AddCanExecute()
        {
            if (_newDevice == null) return false;

            return !_newDevice.HasErrors;
        }


        /// <summary>
        /// The parameter is the avatar path string, and the cast throws for any other type. The new
        /// path is stored on the cloned device and its avatar is flagged.
        /// </summary>
        internal void SelectProfile(object param)
        {
            deviceSelected.imgProfileImage_Source = (string)param;
            foreach (var item in lstProfiles)
            {
                if (item.Source == deviceSelected.imgProfileImage_Source)
                    item.IsSelected = true;
            }
        }

        /// <summary>
        /// Runs under a progress indicator. It copies the edited name and image onto the device
        /// object held by the service layer and sends it as JSON. If no such device is found,
        /// nothing is sent and no message is shown.
        /// </summary>
        internal void Apply()
        {
            ShowProgress(() =>
            {
                DevicesDataAccess da = new DevicesDataAccess();
                Device deviceModel = null;
                // The local device is fetched again without forcing a refresh. Other devices come
                // from the clone of the current page.
                if (deviceSelected.ID == LocalDevice.ID)
                    deviceModel = new DevicePacket(da.GetLocalDevice(false)).Device;
                else
                    deviceModel = lstDADevices.DevicesList.FirstOrDefault(d => d.DeviceID == deviceSelected.ID);

                if (deviceModel != null)
                {
                    deviceModel.Name = deviceSelected.lblDeviceName_Text;
                    deviceModel.ImageURLNew = deviceSelected.imgProfileImage_Source;

                    // The same DeviceID is passed in both ID arguments.
                    if (da.Update(ExManagementConsoleServices.ProductType, deviceModel.DeviceID, deviceModel.DeviceID, deviceModel.ToJson()))
                    {
                        // A successful save of the local device replaces LocalDevice with a copy
                        // of the edit, so the page shows the new values without reloading.
                        if (LocalDevice.ID == deviceSelected.ID)
                            LocalDevice = deviceSelected.Clone();
                        lblModelSaved_Visible = true;
                        _appliedChanges = true;
                    }
                }
            }, Resx("JID_MCD_MSG_DEVICE_EDIT_SAVING"));
        }

        /// <summary>
        /// Discards unsaved edits by reloading the page data.
        /// </summary>
        internal void Cancel()
        {
            Refresh();
        }

        internal void GoBack()
        {
            ExtGoBack();
        }

        /// <summary>
        /// Returns from the editor to the list. The properties panel is hidden before Refresh, so
        /// GetDevicesListDA reloads the local device as well.
        /// </summary>
        internal void ExtGoBack()
        {
            pnlEditDeviceProperties_Visible = false;
            if (_appliedChanges)
                Refresh();
            pnlDevicesList_Visible = true;
            pnlEditDevice_Visible = false;
            pnlEditDeviceExt_Visible = false;
            lblModelSaved_Visible = false;

            // Removes the menu handlers so the old menus stop changing panels once the editor is
            // closed.
            if (DeviceSuiteMenu != null)
                DeviceSuiteMenu.PropertyChanged -= DeviceSuiteMenu_PropertyChanged;

            if (DeviceFeatureMenu != null)
                DeviceFeatureMenu.PropertyChanged -= DeviceFeatureMenu_PropertyChanged;
        }
        /// <summary>
        /// Shows the edit panel and hides the extended panel.
        /// </summary>
        internal void ExtEdit()
        {
            pnlEditDevice_Visible = true;
            pnlEditDeviceExt_Visible = false;
        }

        /// <summary>
        /// Handles a line in a feature report. Only the SoftDelete action is acted on, and it
        /// deletes the device being edited. Exceptions are swallowed and the editor stays open.
        /// </summary>
        internal void DevicesReportLineClick(string param)
        {
            if (param == DeviceAction.SoftDelete.ToString())
            {
                // A new DevicesDataAccess is created here, and this local name hides the field.
                DevicesDataAccess _da = new DevicesDataAccess();
                try
                {
                    if (_da.SoftDelete(ExManagementConsoleServices.ProductType, _deviceSelected.ID))
                    {
                        pnlDevicesList_Visible = true;
                        pnlEditDevice_Visible = false;
                        pnlEditDeviceExt_Visible = false;
                        lblModelSaved_Visible = false;
                        // If the deleted device was the only real row on a page after the first,
                        // the page steps back, for example from 3 to 2, and the setter refreshes.
                        // Otherwise the current page is reloaded.
                        if (lstDevices != null && lstDevices.Where(d => !d.IsEmpty).Count() == 1 && pagerDevices_CurrentPage > 1)
                        {
                            pagerDevices_CurrentPage--;
                        }
                        else
                            Refresh();
                    }
                }
                catch
                {
                }
            }
        }

        internal void MyAccount()
        {
        }

        /// <summary>
        /// Sends the "Login" value to the main window's header command.
        /// </summary>
        internal void SignIn()
        {
            (ViewNavigation.MainWindow.NVM as MainWindowVM).header_Click.Execute("Login");
        }

        /// <summary>
        /// Clears the delete mark on every row, then sets it on the row with the given ID, so at
        /// most one row is marked. If no row matches, First throws and the exception is swallowed,
        /// leaving every row unmarked.
        /// </summary>
        internal void MarkForDelete(string id)
        {
            try
            {
                foreach (var item in lstDevices)
                {
                    item.MarkForDelete = false;
                }

                DeviceModel selectedDevice = lstDevices.First(d => d.ID == id);
                selectedDevice.MarkForDelete = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Soft-deletes by ID with the same page step-back rule as DevicesReportLineClick. A failed
        /// call or an exception leaves the list unchanged.
        /// </summary>
        internal void Delete(string id)
        {
            try
            {
                DevicesDataAccess _da = new DevicesDataAccess();
                if (_da.SoftDelete(ExManagementConsoleServices.ProductType, id))
                {
                    if (lstDevices != null && lstDevices.Where(d => !d.IsEmpty).Count() == 1 && pagerDevices_CurrentPage > 1)
                    {
                        pagerDevices_CurrentPage--;
                    }
                    else
                        Refresh();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the delete mark on one row. An unknown ID throws inside First and is swallowed.
        /// </summary>
        internal void DeleteCancel(string id)
        {
            try
            {
                DeviceModel selectedDevice = lstDevices.First(d => d.ID == id);
                selectedDevice.MarkForDelete = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches the edited device again under a progress indicator, then reopens the editor on
        /// the fresh object.
        /// </summary>
        internal void DeviceEditRefresh()
        {
            ShowProgress(OnDualActionProgress, Resx("JID_MC_MSG_LOADING"), OnDualActionCompleted);
        }

        /// <summary>
        /// Builds a row from a single-device fetch with the same mapping as GetUIListFromDAList,
        /// plus the row commands. A null Device returns without any change, and exceptions are
        /// swallowed.
        /// </summary>
        private void OnDualActionProgress()
        {
            try
            {
                DevicePacket dp = new DevicePacket(_da.Get(deviceSelected.ID, deviceSelected.ID));
                Device d = dp.Device;
                if (dp.Device == null)
                    return;
                DeviceModel vm = new DeviceModel()
                {
                    imgProfileImage_Source = FileCache.GetCachedPath(d.ImageURL),
                    lblDeviceName_Text = d.Name,
                    lblDeviceType_Text = d.DeviceType.ToString(),
                    ID = d.DeviceID,
                    lblInstalledProducts_Text =
                            d.InstalledProducts,
                    lblVersion_Text = DeviceModel.GetVersionFromBuildNumber(d.BuildNumber),
                    SecuredStatus = DeviceModel.StatusFromDA(d.Stat),
                    IsDeletable = d.Deletable,
                    BlinkStatusIndicator = d.Blink,
                    Editable = d.DeviceType == DeviceType.Thin || d.DeviceType == DeviceType.ThinPlus,
                    DeviceReport = OverviewReportToDeviceFeatures(d.OverViewReport, d.Name, FileCache.GetCachedPath(d.ImageURL)),
                    IsViewing = true,
                    btnEdit_Click = btnEdit_Click,
                    btnMarkForDelete_Click = btnMarkForDelete_Click,
                    btnDelete_Click = btnDelete_Click,
                    btnDeleteCancel_Click = btnDeleteCancel_Click
                };

                // The selection is a clone, so the local device is matched by its ID.
                if (LocalDevice.ID == deviceSelected.ID)
                {
                    // Matches GetLocalDevice, which always makes the local device editable.
                    vm.Editable = true;
                    LocalDevice = vm;
                }
                else
                {
                    // Builds a new collection with the fresh row in place of the old one, so the
                    // replacement is announced through lstDevices.
                    var l = new List<DeviceModel>();
                    foreach (var item in lstDevices)
                    {
                        if (item.ID == deviceSelected.ID)
                            l.Add(vm);
                        else
                            l.Add(item);
                    }
                    lstDevices = new ObservableCollection<DeviceModel>(l);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls Edit with isRefresh true, so the suite and feature tabs selected before the reload
        /// are chosen again. If the device is no longer in lstDevices, First throws and the
        /// exception is swallowed.
        /// </summary>
        private void OnDualActionCompleted()
        {
            try
            {
                Edit(LocalDevice.ID == deviceSelected.ID ? LocalDevice : lstDevices.First(d => d.ID == deviceSelected.ID), true);
            }
            catch { }
        }
    }
}
