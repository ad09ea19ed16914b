/*
 * Hosts the settings page and its tabs. The constructor creates the updates, notifications, proxy
 * and console tab view models with this page as parent. BuildTabs then picks which of them appear,
 * based on InteractivityVM.Instance.IsSA, and builds a TopMenu over the same views. Selecting the
 * page when no tab is selected yet applies UI policies and shows the first visible tab.
 * InitializePage reports a page-visit event.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Reports;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Jalvivik.ManagementConsole.VM.Settings
{
    public class SettingsPageVM : BaseVM, IDisposable
    {
        #region Tabs Section
        /// <summary>
        /// BindModels
        /// </summary>
        public UpdatesPageVM vmUpdatesTab { get; set; }
        public NotificationsSettingsVM vmNotificationsTab { get; set; }
        public ProxySettingsVM vmProxyTab { get; set; }
        public ConsoleSettingsVM vmConsoleTab { get; set; }


        #endregion

        #region INotifyPropertyChanged

        private ViewSelectorVM _viewSelector;
        public ViewSelectorVM ViewSelector
        {
            get { return _viewSelector; }
            set { if (value != _viewSelector) { _viewSelector = value; NotifyPropertyChanged("ViewSelector"); } }
        }
        #endregion
        private ViewSelectorVM _TopMenu;
        public ViewSelectorVM TopMenu
        {
            get { return _TopMenu; }
            set { if (value != _TopMenu) { _TopMenu = value; NotifyPropertyChanged("TopMenu"); } }
        }



        public SettingsPageVM(BaseVM parent)
           : base(parent, ViewMode.View)
        {
            #region INIT
            vmNotificationsTab = new NotificationsSettingsVM(this);
            vmUpdatesTab = new UpdatesPageVM(this);
            vmProxyTab = new ProxySettingsVM(this);
            vmConsoleTab = new ConsoleSettingsVM(this); 
            // The updates tab is the landing page even when BuildTabs later leaves it out of the
            // selector.
            LandingPage = vmUpdatesTab;
            #endregion

        }

        /// <summary>
        /// Sends a UserVisitedSettingsPage event through FeaturesDataAccess each time the page is
        /// initialized.
        /// </summary>
        public override void InitializePage()
        {
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), Jalvivik.ObjectModule.CloudEvents.Events.EventFeatureID.Pages,
                                             Jalvivik.ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserVisitedSettingsPage.ToString());
        }
        

        #region Build/Refresh TABS
        /// <summary>
        /// Runs once: later calls return immediately because ViewSelector is already set. With IsSA
        /// the selector gets only the proxy and console tabs; otherwise it gets all four tabs in a
        /// fixed order.
        /// </summary>
        public void BuildTabs()
        {

            if (ViewSelector != null) return;

            if (InteractivityVM.Instance.IsSA)
            {
                this.ViewSelector = new ViewSelectorVM(this, null
                , new BaseVM[]
                    {
                        vmProxyTab,
                        vmConsoleTab
                    });


            }
            else
            {
                this.ViewSelector = new ViewSelectorVM(this, null
               , new BaseVM[]
                {
                    vmUpdatesTab,
                    vmNotificationsTab,
                    vmProxyTab,
                    vmConsoleTab
                });
           
            }


            // The top menu is built over the same views as ViewSelector and takes ViewSelector as
            // its second argument.
            TopMenu = new ViewSelectorVM(this, ViewSelector
                , ViewSelector.Views.ToArray());
         }


        /// <summary>
        /// Setting true requires BuildTabs to have run, since ViewSelector is read; setting false
        /// short-circuits and never touches it.
        /// </summary>
        public override bool IsSelected
        {
            get
            {
                return base.IsSelected;
            }
            set
            {
                // When nothing is selected yet, showing the first visible tab takes the place of
                // setting base.IsSelected. First throws if no tab is visible.
                if (value && this.ViewSelector.SelectedView == null)
                {
                    ApplyUIPolicies(null);
                    this.ViewSelector.Views.First(vm => vm.IsVisible).Show(true);
                }
                else
                {
                    base.IsSelected = value;
                }
            }
        }
        #endregion



        #region IDisposable Members

        void IDisposable.Dispose()
        {
        }
        #endregion

    }



}
