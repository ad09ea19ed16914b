/*
 * Runs the main setup window. It owns one view model per page and raises window-level events for
 * minimizing, closing and bringing the window to the front. ShowPage refreshes the chosen page
 * through its Show method, clears every panel flag with ResetPanels and then sets the flag for
 * that page, so after a call exactly one page is visible. Header and title-link buttons are bound
 * to small ICommand classes that call back into HeaderCommand and TitleLinkCommand here. Branding,
 * title and link come from InteractivityVM's shared SetupAssets, and the watermark is read from
 * LocalConfig once at construction.
 */
using System;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ObjectModule;

namespace Jalvivik.Setup.VM
{
    /// <summary />
    public class MainWindowVM : BaseVM
    {
        /// <summary />
        public enum Page
        {
            /// <summary />
            UpdatePage = 0,
            /// <summary />
            WelcomePage = 1,
            /// <summary />
            ProgressPage = 2,
            /// <summary />
            ErrorPage = 3,
            /// <summary />
            CompetitorPage = 4
        }

        #region Private Variables

        /// <summary>
        /// True only when LocalConfig returned a non-empty watermark at construction.
        /// </summary>
        private bool _pnlWaterMark_Visible;
        private string _lblWaterMark_Text;
        /// <summary>
        /// ShowPage calls Show on whatever page instances these fields hold when it runs.
        /// </summary>
        private WelcomePageVM _vmWelcomePage;
        private ProgressPageVM _vmProgressPage;
        private ErrorPageVM _vmErrorPage;
        private UpdatePageVM _vmUpdatePage;
        private CompetitorPageVM _vmCompetitorPage;
        private bool _pnlWelcomePage_Visible;
        private bool _pnlProgressPage_Visible;
        private bool _pnlErrorPage_Visible;
        private bool _pnlUpdatePage_Visible;
        private bool _pnlCompetitorPage_Visible;
        private string _imgBrand_Source;
        private string _imgProductHeader_Source;
        private string _imgProductFooter_Source;
        private bool _btnCloseWindow_Visible;
        private string _lblTitle_Text;
        private string _lnkTitle_Text;
        private string _lnkTitle_Link;
        /// <summary>
        /// Both commands are created once in the constructor and keep a reference back to this
        /// instance.
        /// </summary>
        private readonly ICommand _header_Click;
        private readonly ICommand _lnkTitle_Click;

        #endregion

        #region Properties

        /// <summary />
        public WelcomePageVM vmWelcomePage
        {
            get
            {
                return _vmWelcomePage;
            }
            set
            {
                if (value != _vmWelcomePage)
                {
                    _vmWelcomePage = value;
                    NotifyPropertyChanged("vmWelcomePage");
                }
            }
        }

        /// <summary />
        public ProgressPageVM vmProgressPage
        {
            get
            {
                return _vmProgressPage;
            }
            set
            {
                if (value != _vmProgressPage)
                {
                    _vmProgressPage = value;
                    NotifyPropertyChanged("vmProgressPage");
                }
            }
        }

        /// <summary />
        public ErrorPageVM vmErrorPage
        {
            get
            {
                return _vmErrorPage;
            }
            set
            {
                if (value != _vmErrorPage)
                {
                    _vmErrorPage = value;
                    NotifyPropertyChanged("vmErrorPage");
                }
            }
        }

        /// <summary />
        public UpdatePageVM vmUpdatePage
        {
            get
            {
                return _vmUpdatePage;
            }
            set
            {
                if (value != _vmUpdatePage)
                {
                    _vmUpdatePage = value;
                    NotifyPropertyChanged("vmUpdatePage");
                }
            }
        }

        /// <summary />
        public CompetitorPageVM vmCompetitorPage
        {
            get
            {
                return _vmCompetitorPage;
            }
            set
            {
                if (value != _vmCompetitorPage)
                {
                    _vmCompetitorPage = value;
                    NotifyPropertyChanged("vmCompetitorPage");
                }
            }
        }

        /// <summary />
        public bool btnCloseWindow_Visible
        {
            get
            {
                return _btnCloseWindow_Visible;
            }
            set
            {
                if (value != _btnCloseWindow_Visible)
                {
                    _btnCloseWindow_Visible = value;
                    NotifyPropertyChanged("btnCloseWindow_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlWelcomePage_Visible
        {
            get
            {
                return _pnlWelcomePage_Visible;
            }
            set
            {
                if (value != _pnlWelcomePage_Visible)
                {
                    _pnlWelcomePage_Visible = value;
                    NotifyPropertyChanged("pnlWelcomePage_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlProgressPage_Visible
        {
            get
            {
                return _pnlProgressPage_Visible;
            }
            set
            {
                if (value != _pnlProgressPage_Visible)
                {
                    _pnlProgressPage_Visible = value;
                    NotifyPropertyChanged("pnlProgressPage_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlErrorPage_Visible
        {
            get
            {
                return _pnlErrorPage_Visible;
            }
            set
            {
                if (value != _pnlErrorPage_Visible)
                {
                    _pnlErrorPage_Visible = value;
                    NotifyPropertyChanged("pnlErrorPage_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlUpdatePage_Visible
        {
            get
            {
                return _pnlUpdatePage_Visible;
            }
            set
            {
                if (value != _pnlUpdatePage_Visible)
                {
                    _pnlUpdatePage_Visible = value;
                    NotifyPropertyChanged("pnlUpdatePage_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlCompetitorPage_Visible
        {
            get
            {
                return _pnlCompetitorPage_Visible;
            }
            set
            {
                if (value != _pnlCompetitorPage_Visible)
                {
                    _pnlCompetitorPage_Visible = value;
                    NotifyPropertyChanged("pnlCompetitorPage_Visible");
                }
            }
        }

        /// <summary />
        public string imgBrand_Source
        {
            get
            {
                return _imgBrand_Source;
            }
            set
            {
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }

        /// <summary />
        public string imgProductHeader_Source
        {
            get
            {
                return _imgProductHeader_Source;
            }
            set
            {
                if (value != _imgProductHeader_Source)
                {
                    _imgProductHeader_Source = value;
                    NotifyPropertyChanged("imgProductHeader_Source");
                }
            }
        }

        /// <summary />
        public string imgProductFooter_Source
        {
            get
            {
                return _imgProductFooter_Source;
            }
            set
            {
                if (value != _imgProductFooter_Source)
                {
                    _imgProductFooter_Source = value;
                    NotifyPropertyChanged("imgProductFooter_Source");
                }
            }
        }

        /// <summary />
        public string lblTitle_Text
        {
            get
            {
                return _lblTitle_Text;
            }
            set
            {
                if (value != _lblTitle_Text)
                {
                    _lblTitle_Text = value;
                    NotifyPropertyChanged("lblTitle_Text");
                }
            }
        }

        /// <summary />
        public string lnkTitle_Text
        {
            get
            {
                return _lnkTitle_Text;
            }
            set
            {
                if (value != _lnkTitle_Text)
                {
                    _lnkTitle_Text = value;
                    NotifyPropertyChanged("lnkTitle_Text");
                }
            }
        }

        /// <summary />
        public string lnkTitle_Link
        {
            get
            {
                return _lnkTitle_Link;
            }
            set
            {
                if (value != _lnkTitle_Link)
                {
                    _lnkTitle_Link = value;
                    NotifyPropertyChanged("lnkTitle_Link");
                }
            }
        }

        /// <summary />
        public bool pnlWaterMark_Visible
        {
            get
            {
                return _pnlWaterMark_Visible;
            }
            set
            {
                if (value != _pnlWaterMark_Visible)
                {
                    _pnlWaterMark_Visible = value;
                    NotifyPropertyChanged("pnlWaterMark_Visible");
                }
            }
        }

        /// <summary />
        public string lblWaterMark_Text
        {
            get
            {
                return _lblWaterMark_Text;
            }
            set
            {
                if (value != _lblWaterMark_Text)
                {
                    _lblWaterMark_Text = value;
                    NotifyPropertyChanged("lblWaterMark_Text");
                }
            }
        }

        /// <summary />
        public ICommand header_Click
        {
            get
            {
                return _header_Click;
            }
        }

        /// <summary />
        public ICommand lnkTitle_Click
        {
            get
            {
                return _lnkTitle_Click;
            }
        }

        #endregion

        #region Events
        /// <summary />
        public event EventHandler MinimizeWindow;

        /// <summary />
        public event EventHandler CloseWindow;

        /// <summary />
        public event EventHandler BringToFront;
        #endregion

        /// <summary />
        public MainWindowVM()
        {
            // The header command routes Minimize and Close clicks to HeaderCommand.
            _header_Click = new MainWindowHeaderCommand(this);
            // Constructs the TitleLinkCommand class; when it executes, it calls the method of the
            // same name on this instance.
            _lnkTitle_Click = new TitleLinkCommand(this);
            // Every page view model is created here, so each ShowPage case has a non-null target
            // unless a caller later assigns null through a public setter.
            vmWelcomePage = new WelcomePageVM();
            vmProgressPage = new ProgressPageVM();
            vmErrorPage = new ErrorPageVM();
            vmUpdatePage = new UpdatePageVM();
            vmCompetitorPage = new CompetitorPageVM();
            // The close button starts visible, and nothing in this class hides it afterwards.
            btnCloseWindow_Visible = true;
            // A null or empty watermark hides the panel; the text is assigned either way.
            var sWaterMark = LocalConfig.Instance.GetWaterMark();
            pnlWaterMark_Visible = !string.IsNullOrEmpty(sWaterMark);
            lblWaterMark_Text = sWaterMark;
        }

        /// <summary />
        public override void PrepareToShow()
        {
            // Copies branding and title data from SetupAssets; when the assets are null, the
            // current values stay.
            this.ApplyAssets();
        }

        #region Public Methods

        /// <summary />
        public void CloseWindowNow()
        {
            // With no subscriber this does nothing. It raises the same event as the header's
            // "Close" button.
            if (CloseWindow != null)
            {
                CloseWindow(this, EventArgs.Empty);
            }
        }

        /// <summary />
        public void BringWindowsToFront()
        {
            // Raises BringToFront for any subscriber; with none the call has no effect.
            if (BringToFront != null)
            {
                BringToFront(this, EventArgs.Empty);
            }
        }

        /// <summary />
        public void ShowPage(Page page, bool refresh = true)
        {
            // Each case calls the page's Show(true) before clearing panels, then turns on one
            // flag. The Welcome and Error pages call Show only when refresh is true. The Progress,
            // Update and Competitor pages call it whatever refresh is. Example:
            // ShowPage(Page.ErrorPage, false) switches panels without calling vmErrorPage.Show.
            switch (page)
            {
                case Page.WelcomePage:
                    if (refresh)
                    {
                        vmWelcomePage.Show(true);
                    }

                    ResetPanels();
                    pnlWelcomePage_Visible = true;
                    break;
                case Page.ProgressPage:
                    vmProgressPage.Show(true);
                    ResetPanels();
                    pnlProgressPage_Visible = true;
                    break;
                case Page.ErrorPage:
                    if (refresh)
                    {
                        vmErrorPage.Show(true);
                    }

                    ResetPanels();
                    pnlErrorPage_Visible = true;
                    break;
                case Page.UpdatePage:
                    vmUpdatePage.Show(true);
                    ResetPanels();
                    pnlUpdatePage_Visible = true;
                    break;
                case Page.CompetitorPage:
                    vmCompetitorPage.Show(true);
                    ResetPanels();
                    pnlCompetitorPage_Visible = true;
                    break;
                // A value outside the enum, such as (Page)7, returns without touching any panel
                // flag, so the current page stays visible.
                default:
                    return;
            }
        }

        /// <summary />

        public void ApplyAssets()
        {
            // Unlike the page view models' ApplyAssets, this one also fills the window title and
            // the title link's text and target.
            var assets = InteractivityVM.Instance.SetupAssets;
            if (assets == null)
            {
                return;
            }
            imgBrand_Source = assets.CompanyLogoPath;
            imgProductHeader_Source = assets.ProductLogoHeaderPath;
            imgProductFooter_Source = assets.ProductLogoFooterPath;
            lblTitle_Text = assets.Title;
            lnkTitle_Link = assets.TitleLinkAction;
            lnkTitle_Text = assets.TitleLinkText;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Hides all five pages; ShowPage relies on this so that only the page it sets afterwards
        /// remains visible.
        /// </summary>
        private void ResetPanels()
        {
            pnlWelcomePage_Visible = false;
            pnlProgressPage_Visible = false;
            pnlErrorPage_Visible = false;
            pnlUpdatePage_Visible = false;
            pnlCompetitorPage_Visible = false;
        }

        #endregion

        #region Command Implementations

        /// <summary>
        /// Only string parameters are handled. Matching is case-sensitive, so anything other than
        /// "Minimize" or "Close" is ignored. "Close" raises the same CloseWindow event as
        /// CloseWindowNow.
        /// </summary>
        internal void HeaderCommand(object param)
        {
            var btn = param as string;
            if (btn != null)
            {
                switch (btn)
                {
                    case "Minimize":
                        if (MinimizeWindow != null)
                        {
                            MinimizeWindow(this, EventArgs.Empty);
                        }

                        break;
                    case "Close":
                        if (CloseWindow != null)
                        {
                            CloseWindow(this, EventArgs.Empty);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// The parameter's text is the address passed to CommonHelper.OpenURLAsLoggedUser. A null
        /// parameter, or any exception while opening, is caught and dropped, so a failed click has
        /// no visible effect.
        /// </summary>
        internal void TitleLinkCommand(object param)
        {
            try
            {
                string url = param.ToString();
                CommonHelper.OpenURLAsLoggedUser(url);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        #endregion
    }

    /// <summary />
    public class MainWindowHeaderCommand : ICommand
    {
        /// <summary>
        /// Back-reference that Execute uses to reach HeaderCommand.
        /// </summary>
        private readonly MainWindowVM vm;

        /// <summary />
        public MainWindowHeaderCommand(MainWindowVM _obj)
        {
            this.vm = _obj;
        }

        /// <summary />
        event EventHandler ICommand.CanExecuteChanged
        {
            // CanExecute never changes, so no handler list is kept.
            add { }
            remove { }
        }

        /// <summary />
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary />
        void ICommand.Execute(object parameter)
        {
            // Passes the raw parameter on; HeaderCommand filters by button name.
            this.vm.HeaderCommand(parameter);
        }
    }

    /// <summary />
    public class TitleLinkCommand : ICommand
    {
        /// <summary>
        /// Back-reference that Execute uses to reach the link-opening method.
        /// </summary>
        private readonly MainWindowVM vm;

        /// <summary />
        public TitleLinkCommand(MainWindowVM _obj)
        {
            this.vm = _obj;
        }

        /// <summary />
        event EventHandler ICommand.CanExecuteChanged
        {
            // Handlers are discarded because CanExecute is constant.
            add { }
            remove { }
        }

        /// <summary />
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary />
        void ICommand.Execute(object parameter)
        {
            // The parameter goes unchanged to MainWindowVM.TitleLinkCommand, which turns it into
            // text and absorbs any exception.
            this.vm.TitleLinkCommand(parameter);
        }
    }
}
