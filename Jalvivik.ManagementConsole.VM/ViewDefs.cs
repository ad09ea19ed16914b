/*
 * Defines a tree of view descriptors that create their view models lazily and discard them on
 * hide. Each BaseView adds itself to its parent's Children and holds a CreateFunc that builds its
 * VM from the parent's VM. Show and Create walk up the tree, so ancestors get a VM before their
 * descendants. When ViewNavigation.ENABLED is false, VM and NVM instead return the NavigationVM
 * override, taken from the shared MainWindowVM. MainWindowView builds the page descriptors, maps
 * feature types to pages, and rebuilds the top, bottom and home-page menus from InteractivityVM's
 * feature lists.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Backup;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule.Net;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
  /// <summary>
  /// Selection state is kept in _isSelected and mirrored from the VM's own IsSelected through
  /// VM_PropertyChanged, while a binding that writes IsSelected drives Show or Hide.
  /// </summary>
  public abstract class BaseView : ManagedUIElement
  {
    //Commands
    private BaseVM _vm;
    bool _isSelected;
    /// <summary>
    /// Set by each subclass constructor. It receives the parent's VM, which is null for a root, and
    /// returns this view's VM; while it is unset, Create leaves VM null.
    /// </summary>
    protected Func<BaseVM, BaseVM> CreateFunc;
    ViewMode _viewMode;
    public ICommand ShowCommand { get; set; }
    public ICommand HomeCommand { get; set; }
    public ICommand BackCommand { get; set; }

    /// <summary>
    /// Used in place of the lazily created VM when navigation is disabled. Subclasses return their
    /// page VM from the shared MainWindowVM, and the base returns null.
    /// </summary>
    protected virtual BaseVM NavigationVM
    {
      get
      {
        return null;
      }
    }

    public event EventHandler<BaseVM> Shown;
    public event EventHandler<BaseVM> Hiding;

    public BaseView Parent { get; set; }
    public ObservableCollection<BaseView> Children { get; set; }
    /// <summary>
    /// Reading VM never creates anything, so with navigation enabled it is null until Create runs
    /// and again after Hide.
    /// </summary>
    public BaseVM VM
    {
      get
      {
        if (!ViewNavigation.ENABLED) return NavigationVM; //Backward-compatibility
        return _vm;
      }
      set
      {
        if (value != _vm)
        {
          _vm = value;
          NotifyPropertyChanged("VM");
        }
      }
    }

    /// <summary>
    /// Builds the VM on demand with Create(false), which gives callers a VM without marking the
    /// page selected.
    /// </summary>
    public BaseVM NVM
    {
      get
      {
        if (!ViewNavigation.ENABLED) return NavigationVM; //Backward-compatibility
        if (_vm == null) Create(false);
        return _vm;
      }
    }

    /// <summary>
    /// True runs a full Show and false runs Hide, and writing the current value does nothing. The
    /// field itself is changed inside Create, Destroy or VM_PropertyChanged, not here.
    /// </summary>
    public virtual bool IsSelected
    {
      get { return _isSelected; }
      set
      {
        if (value != _isSelected)
        {

          if (value)
          {
            Show(null, null, null, null, null);
          }
          else
          {
            Hide();
          }
        }
      }
    }
    /// <summary>
    /// Joining the parent's Children here lets the parent's Hide clear this view's VM. Subclass
    /// constructors set CreateFunc after this runs.
    /// </summary>
    public BaseView(BaseView parent,
                    ViewMode viewMode = ViewMode.View)
    {
      ShowCommand = new RelayCommand(() => Show(null, null, null, null, null));
      // Always goes to the main window's home page, wherever this view sits in the tree.
      HomeCommand = new RelayCommand(() => ViewNavigation.MainWindow.vmHomePage.Show(null, null, null, null, null));
      BackCommand = new RelayCommand(() => VM?.BackCommand.Execute(null));
      Children = new ObservableCollection<BaseView>();

      _viewMode = viewMode;

      Parent = parent;
      Parent?.Children.Add(this);
    }

    /// <summary>
    /// Show() with no arguments creates the VM and sets VM.IsSelected to true. Passing a param,
    /// shown or failed calls VM.ShowExt instead, and overrideShow replaces both. The created
    /// callback runs on every call, even for an existing VM, and before Shown is raised.
    /// </summary>
    public void Show(object param = null,
                     Action shown          = null,
                     Action failed         = null,
                     Action<BaseVM> created = null,
                     Action<BaseVM> overrideShow = null)
    {
      Create();

      // Nothing is raised or shown when no VM could be obtained.
      if (VM == null) return;

      created?.Invoke(VM);

      Shown?.Invoke(this, VM);

      if (overrideShow != null)
      {
        overrideShow(VM);
      }
      else if (param == null && shown == null && failed == null)
      {
        VM.IsSelected = true;
      }
      else
      {
        VM?.ShowExt(param, shown, failed);
      }
    }

    /// <summary>
    /// Like Show, this creates the VM if needed, marks the view selected and raises Shown, but then
    /// asks the VM to reload instead of selecting it.
    /// </summary>
    public void Refresh()
    {
      Create();
      Shown?.Invoke(this, VM);
      VM?.Refresh();
    }

    public void RefreshEx(object param = null)
    {
      Create();
      Shown?.Invoke(this, VM);
      VM?.RefreshEx(param);
    }

    /// <summary>
    /// Order matters: Hiding listeners still see the VM, then the VM hides, and only then are the
    /// VMs of the direct children and of this view dropped, so the next Show builds fresh ones.
    /// </summary>
    public void Hide()
    {
      Hiding?.Invoke(this, VM);

      VM?.Hide();

      foreach (var child in Children)
      {
        child.Destroy();
      }

      Destroy();
    }

    /// <summary>
    /// Raises IsSelected even if it was already false, so bindings resync on every hide.
    /// </summary>
    private void Destroy()
    {
      VM = null;
      _isSelected = false;
      NotifyPropertyChanged("IsSelected");
    }

    /// <summary>
    /// If a VM already exists, only the selection flag is updated. Otherwise, with navigation
    /// enabled, the parent chain is created first with the same bShow, so CreateFunc receives the
    /// parent's VM, and the new VM's property changes are then watched.
    /// </summary>
    protected void Create(bool bShow = true)
    {
      if (VM != null)
      {
        if (bShow)
        {
          _isSelected = true;
          NotifyPropertyChanged("IsSelected");
        }
        return; //Already created
      }

      if (ViewNavigation.ENABLED)
      {

        // The recursion means that showing a deep page also creates every ancestor and, with
        // bShow, marks each of them selected.
        Parent?.Create(bShow);

        VM = CreateFunc?.Invoke(Parent?.VM);

        if (VM == null) return;

        VM.PropertyChanged += VM_PropertyChanged;
      }

      if (bShow)
      {
        _isSelected = true;
        NotifyPropertyChanged("IsSelected");
      }

    }

    /// <summary>
    /// Writes the field rather than the property, so a selection change made on the VM side updates
    /// bindings without triggering Show or Hide. It notifies only when the value differs.
    /// </summary>
    private void VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "IsSelected")
      {
        if (_isSelected != VM.IsSelected)
        {
          _isSelected = VM.IsSelected;
          NotifyPropertyChanged("IsSelected");
        }
      }
    }
  }

  /// <summary>
  /// The options are captured in CreateFunc, so each VM rebuilt after a hide gets the same message,
  /// filter type and extensions.
  /// </summary>
  public class BrowseView: BaseView
  {
    public BrowseView(
      BaseView parent,
      ViewMode viewMode,
      string message = null,
      string filterType = "None",
      System.Collections.Generic.IEnumerable<string> allowedExtensions = null) : base(parent, viewMode)
    {
      CreateFunc = parentVM => new BrowseVM(parentVM, viewMode, message, filterType, allowedExtensions);
    }
  }

  /// <summary>
  /// Root of the view tree. Its constructor builds each page descriptor as a child of this view and
  /// then creates its own VM at once.
  /// </summary>
  public class MainWindowView : BaseView
  {
    //
    //Private variables
    //
    private ViewSelector _topMenu;
    private ViewSelector _bottomMenu;

    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM;
      }
    }

    public HomePageView vmHomePage { get; set; }
    public SettingsPageView vmSettingsPage { get; set; }
    public SecurityPageView vmSecurityPage { get; set; }
    public VPNPageView vmVpnPage { get; set; }
    public DevicesPageView vmDevicesPage { get; set; }
    public SecureNowPageView vmSecureNowPage { get; set; }
    public PasswordManagerPageView vmPasswordManagerPage { get; set; }
    public IdentityProtectionPageView vmIdentityProtectionPage { get; set; }
    public HelpPageView vmHelpPage { get; set; }
    public ErrorPageView vmErrorPage { get; set; }
    public AboutPageView vmAboutPage { get; set; }
    public FamilyProtectionPageView vmFamilyProtectionPage { get; set; }
    public PerformancePageView vmPerformancePage { get; set; }
    public VulnerabilityPageView vmVulnerabilityPage { get; set; }
    public BackupPageView vmBackupPage { get; set; }
    public WebSecurityPageView vmWebSecurityPage { get; set; }
    public ScamProtectionPageView vmScanProtectionPage { get; set; }
    public RequestedScanPageView vmHookScanPage { get; set; }
    public RequestedBackupView vmHookBackup { get; set; }
    public ROIPageView vmROI { get; set; }
    public SubscriptionPageView vmSubscriptionPage { get; set; }
    public SupportPageCDLPView vmSupportPage { get; set; }
    public AccountPageView vmAccountPage { get; set; }
    /// <summary>
    /// Shared selector over pages that are not in the menus. TopMenu and BottomMenu are built with
    /// it as their second argument, and changes to its SelectedView drive the license alert.
    /// </summary>
    public ViewSelector ViewSelector { get; set; }
    public ViewSelector TopMenu
    {
      get
      {
        return _topMenu;
      }
      set
      {
        if (value != _topMenu)
        {
          _topMenu = value;
          NotifyPropertyChanged("TopMenu");
        }
      }
    }

    public ViewSelector BottomMenu
    {
      get
      {
        return _bottomMenu;
      }
      set
      {
        if (value != _bottomMenu)
        {
          _bottomMenu = value;
          NotifyPropertyChanged("BottomMenu");
        }
      }
    }

    /// <summary>
    /// The pages must exist before the ViewSelector array refers to them, and Create runs only
    /// after CreateFunc is set. MainWindowVM receives this view, not a parent VM.
    /// </summary>
    public MainWindowView(BaseView parent,
                          ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      vmHookScanPage = new RequestedScanPageView(this, ViewMode.View);
      vmHookBackup = new RequestedBackupView(this, ViewMode.View);
      vmSettingsPage = new SettingsPageView(this, ViewMode.View);

      vmSecurityPage = new SecurityPageView(this, ViewMode.View);
      vmVpnPage= new VPNPageView(this, ViewMode.View);

      vmHomePage = new HomePageView(this, ViewMode.View);
      vmSecureNowPage = new SecureNowPageView(this, ViewMode.View);

      vmDevicesPage = new DevicesPageView(this, ViewMode.View);
      vmHelpPage = new HelpPageView(this, ViewMode.View);
      vmErrorPage = new ErrorPageView(this, ViewMode.View);
      vmAboutPage = new AboutPageView(this, ViewMode.View);

      vmFamilyProtectionPage = new FamilyProtectionPageView(this, ViewMode.View);
      vmPerformancePage = new PerformancePageView(this, ViewMode.View);
      vmVulnerabilityPage = new VulnerabilityPageView(this, ViewMode.View);
      vmBackupPage = new BackupPageView(this, ViewMode.View);
      vmWebSecurityPage = new WebSecurityPageView(this, ViewMode.View);
      vmScanProtectionPage = new ScamProtectionPageView(this, ViewMode.View);
      vmROI = new ROIPageView(this, ViewMode.View);
      vmSubscriptionPage = new SubscriptionPageView(this, ViewMode.View);
      vmSupportPage = new SupportPageCDLPView(this, ViewMode.View);
      vmAccountPage = new AccountPageView(this, ViewMode.View);
      vmPasswordManagerPage = new PasswordManagerPageView(this, ViewMode.View);
      vmIdentityProtectionPage = new IdentityProtectionPageView(this, ViewMode.View);

      ViewSelector = new ViewSelector(this, null,
                                                 new BaseView[] { vmROI,
                                                         vmHookScanPage,
                                                         vmHookBackup,
                                                         vmSecureNowPage,
                                                         vmErrorPage,
                                                         vmAboutPage,
                                                         vmSupportPage,
                                                         vmAccountPage });
      this.ViewSelector.PropertyChanged += ViewSelector_PropertyChanged;


      CreateFunc = parentVM => new MainWindowVM(this);

      Create(); //Always create this one


    }

    /// <summary>
    /// Selecting the main window while nothing is selected in ViewSelector shows the home page
    /// instead. The home page's Show then creates and selects this ancestor through the parent
    /// chain.
    /// </summary>
    override public bool IsSelected
    {
      get
      {
        return base.IsSelected;
      }
      set
      {
        if (value == true && this.ViewSelector != null && this.ViewSelector.SelectedView == null) //Go Home if no view was previously selected
        {
          vmHomePage?.Show();
        }
        else
        {
          base.IsSelected = value;
        }
      }
    }

    /// <summary>
    /// The license alert shows only when the selection is not the subscription page, ROI mode is
    /// off, and either the home page is selected or the current banner is global; any other
    /// selection hides it. Example: choosing About with a global banner outside ROI mode shows the
    /// alert.
    /// </summary>
    private void ViewSelector_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "SelectedView")
      {
        if (this.ViewSelector.SelectedView != vmSubscriptionPage &&
            !InteractivityVM.Instance.ROIMode &&
            (this.ViewSelector.SelectedView == vmHomePage || (InteractivityVM.Instance.Banner != null && InteractivityVM.Instance.Banner.IsGlobal)))
        {
          (this.VM as MainWindowVM).vmLicenseAlert.Show(true);
        }
        else
        {
          (this.VM as MainWindowVM).vmLicenseAlert.Hide();
        }
      }
    }

    /// <summary>
    /// Unmapped features are logged as errors but still return null, and the menu builders below
    /// filter them out.
    /// </summary>
    public BaseView ViewModelFromFeature(FeatureType feature)
    {
      var ret = ViewModelFromFeatureImp(feature);

      if (ret == null)
      {
        Logger.Instance.Error(string.Format("The feature {0} does not have a UI attached to it and will be ignored", feature));
      }

      return ret;
    }

    /// <summary>
    /// Several features share a page: the SA and Product variants of tune-up and backup go to the
    /// same pages as the base features, and both vulnerability kinds go to the vulnerability page.
    /// Cases that only break, and any unlisted value, return null.
    /// </summary>
    private BaseView ViewModelFromFeatureImp(FeatureType feature)
    {
      switch (feature)
      {
        case FeatureType.UnknownFeature:
          break;
        case FeatureType.FT_TOOLTIP_SETTING:
          break;
        case FeatureType.AntiVirusFeature:
          return vmSecurityPage;
        case FeatureType.FT_FIREWALL:
          break;
        case FeatureType.FT_ANTISPAM:
          break;
        case FeatureType.FT_ANTIMALWARE:
          break;
        case FeatureType.FT_ANTIPHISHING:
          break;
        case FeatureType.myKidsFeature:
          return vmFamilyProtectionPage;
        case FeatureType.FT_PATCH:
          break;
        case FeatureType.FT_FILEWRITER_FILTER:
          break;
        case FeatureType.FT_REGISTRY_FILTER:
          break;
        case FeatureType.TuneupFeature:
          return vmPerformancePage;
        case FeatureType.VulnerabilityFeature:
          return vmVulnerabilityPage;
        case FeatureType.BackupFeature:
          return vmBackupPage;
        case FeatureType.VulnerabilitySAFeature:
          return vmVulnerabilityPage;
        case FeatureType.TuneupSAFeature:
          return vmPerformancePage;
        case FeatureType.BackupSAFeature:
          return vmBackupPage;
        case FeatureType.FT_DEVICE_SCAN:
          break;
        case FeatureType.FT_USERWATCH:
          break;
        case FeatureType.ProductTuneupFeature:
          return vmPerformancePage;
        case FeatureType.ProductBackupFeature:
          return vmBackupPage;
        case FeatureType.DeviceFeature:
          return vmDevicesPage;
        case FeatureType.MySubscription:
          return vmSubscriptionPage;
        case FeatureType.VPNFeature:
          return vmVpnPage;
        case FeatureType.PasswordManagerFeature:
          return vmPasswordManagerPage;
        case FeatureType.IdentityManagerFeature:
          return vmIdentityProtectionPage;
        case FeatureType.WebSecurity:
          return vmWebSecurityPage;
        case FeatureType.FT_ScamDetector:
          return vmScanProtectionPage;
        default:
          break;
      }

      return null;
    }

    /// <summary>
    /// When navigation is disabled, the whole job goes to MainWindowVM. Otherwise, an invalid call
    /// or a null DisplayFeatures gives an empty top menu and a bottom menu with only Help. Any
    /// other call gives a top menu of Home followed by the mapped features in DisplayFeatures
    /// order, and a bottom menu of Subscription, Settings and Help.
    /// </summary>
    public void BuildSideMenu(bool invalid = false)
    {
      if(!ViewNavigation.ENABLED)
      {
        ViewNavigation.MainWindowVM.BuildSideMenu(invalid);
        return;
      }

      (this.VM as MainWindowVM).SetTopMenu(invalid);
      (this.VM as MainWindowVM).SetTitle();

      var items = invalid ? null : InteractivityVM.Instance.DisplayFeatures?.
          Select(f => ViewModelFromFeature(f)).
          Where(v => v != null).ToList();

      if (items != null)
      {
          var items1 = new System.Collections.Generic.List<BaseView>();
          items1.Add(vmHomePage);
          items1.AddRange(items);
          TopMenu    = new ViewSelector(this, ViewSelector, items1.ToArray());
          BottomMenu = new ViewSelector(this, ViewSelector,
                                        new BaseView[] { vmSubscriptionPage,
                                                        vmSettingsPage,
                                                        vmHelpPage});
      }
      else
      {
          TopMenu = new ViewSelector(this, ViewSelector,
                                        Array.Empty<BaseView>());
          BottomMenu = new ViewSelector(this, ViewSelector,
                                        new BaseView[] { vmHelpPage});
      }

      // Settings tabs are rebuilt on both paths.
      vmSettingsPage.BuildTabs();

      // FT_SIDE_RAIL entries are not pages; they are counted separately below as quick-action
      // slots. When invalid is true, or the list is null, the home-page menu is left as it was.
      var list = invalid ? null : InteractivityVM.Instance.HomePageDisplayFeatures?.
                                 Where(f => f != FeatureType.FT_SIDE_RAIL).
                                 Select(f => (object)ViewModelFromFeature(f)).
                                 Where(v => v != null).ToList();

      // Example: three FT_SIDE_RAIL entries and two DashboardItems give two real quick actions and
      // one empty placeholder. DashboardItems beyond the count are not used.
      int nCnt = InteractivityVM.Instance.HomePageDisplayFeatures?.Count(f => f == FeatureType.FT_SIDE_RAIL) ?? 0;

      if (list != null)
      {
        var sections = new System.Collections.Generic.List<Jalvivik.ObjectModule.Dashboards.DashboardItem>();

        for(int i=0; i<nCnt;i++)
        {
          if(i < (InteractivityVM.Instance.DashboardItems?.Count() ?? 0))
          {
            sections.Add(InteractivityVM.Instance.DashboardItems[i]);
          }
          else
          {
            sections.Add(new Jalvivik.ObjectModule.Dashboards.DashboardItem() { FeatureType = FeatureType.UnknownFeature }); //Create empty placeholders
          }
        }

        // Quick-action buttons follow the feature pages in the same list, and UnknownFeature marks
        // a placeholder as IsEmpty.
        list.AddRange(sections.Select(i =>
                       new QuickActionButtonVM()
                       {
                       Name = i.Name,
                       Description = i.Description,
                       Item = i,
                       IsEmpty = i.FeatureType == FeatureType.UnknownFeature                      
                       }));
        // The home page receives a mixed list of page views and QuickActionButtonVM objects.
        vmHomePage.BuildHomePageMenu(list.Select(v => v as object).ToList());
      }
    }
  }

  /// <summary>
  /// Each page view pairs a NavigationVM taken from the shared MainWindowVM with a CreateFunc that
  /// builds a fresh VM from its parent's VM.
  /// </summary>
  public class ROIPageView : BaseView
  {
    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM.vmROI;
      }
    }
    public ROIPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      CreateFunc = parentVM => new ROIPageVM(parentVM);
    }
  }
  public class RequestedScanPageView : BaseView
  {
    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM.vmHookScanPage;
      }
    }

    public RequestedScanPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      // The VM is always built in View mode, whatever mode this view was given.
      CreateFunc = parentVM => new RequestedScanPageVM(parentVM, ViewMode.View);
    }
  }

  public class RequestedBackupView : BaseView
  {
    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM.vmHookBackup;
      }
    }

    public RequestedBackupView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      CreateFunc = parentVM => new RequestedBackupVM(parentVM);
    }
  }

  public class SecureNowPageView : BaseView
  {
    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM.vmSecureNowPage;
      }
    }

    public SecureNowPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      CreateFunc = parentVM => new SecureNowPageVM(parentVM);
    }
  }

  public class ErrorPageView : BaseView
  {
    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM.vmErrorPage;
      }
    }

    public ErrorPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      CreateFunc = parentVM => new ErrorPageVM(parentVM);
    }

    /// <summary>
    /// These shortcuts use overrideShow, so the VM is put into the named error state instead of
    /// being plainly selected, while Shown is still raised first.
    /// </summary>
    public void ShowPendingReboot()
    {
      Show(null, null, null, null, vm => (vm as ErrorPageVM).ShowPendingReboot());
    }

    public void ShowMissingFeatures()
    {
      Show(null, null, null, null, vm => (vm as ErrorPageVM).ShowMissingFeatures());
    }

    public void ShowMissingProduct()
    {
      Show(null, null, null, null, vm => (vm as ErrorPageVM).ShowMissingProduct());
    }
  }

  /// <summary>
  /// Built like the other pages, it is reached through the main ViewSelector rather than through
  /// the top or bottom menus.
  /// </summary>
  public class AboutPageView : BaseView
  {
    protected override BaseVM NavigationVM
    {
      get
      {
        return ViewNavigation.MainWindowVM.vmAboutPage;
      }
    }

    public AboutPageView(BaseView parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
    {
      CreateFunc = parentVM => new AboutPageVM(parentVM);
    }
  }

 

}
