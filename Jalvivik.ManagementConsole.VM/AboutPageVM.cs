/*
 * Backs the About page. When the page is shown, it picks which EULA panel is visible from the
 * current product type and builds the version label from the product build number plus an optional
 * about description. InitializePage sends page-visit telemetry. The constructor creates two
 * command objects that send button clicks back to Support and Subscription, which open the help
 * and subscription pages through the main window. Each bindable property raises a change
 * notification only when the assigned value differs from the stored one, so assigning the same
 * value again does not refresh the view.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.UIPolicy;
using static Jalvivik.ObjectModule.Protocol.ControlCenter;
using System;

namespace Jalvivik.ManagementConsole.VM
{
    public class AboutPageVM : BaseVM
    {
        #region Bindable properties -------------------------------------------------------------------------

        private string _lblVersion_Value;
        /// <summary>
        /// Version text shown on the page, rebuilt on every PrepareToShow.
        /// </summary>
        public string lblVersion_Value
        {
            get { return _lblVersion_Value; }
            set { if (value != _lblVersion_Value) { _lblVersion_Value = value; NotifyPropertyChanged("lblVersion_Value"); } }
        }
               
        private bool _pnlSuiteEula_Visible;
        /// <summary>
        /// After DetermineEula runs, at most one of this flag and pnlStandAloneEula_Visible is
        /// true.
        /// </summary>
        public bool pnlSuiteEula_Visible
        {
            get { return _pnlSuiteEula_Visible; }
            set { if (value != _pnlSuiteEula_Visible) { _pnlSuiteEula_Visible = value; NotifyPropertyChanged("pnlSuiteEula_Visible"); } }
        }

        private bool _pnlStandAloneEula_Visible;
        public bool pnlStandAloneEula_Visible
        {
            get { return _pnlStandAloneEula_Visible; }
            set { if (value != _pnlStandAloneEula_Visible) { _pnlStandAloneEula_Visible = value; NotifyPropertyChanged("pnlStandAloneEula_Visible"); } }
        }

        /// <summary>
        /// Assigned once in the constructor and never replaced, so a binding always sees the same
        /// command instance.
        /// </summary>
        private readonly System.Windows.Input.ICommand _btnSupport_Click;
        public System.Windows.Input.ICommand btnSupport_Click { get { return _btnSupport_Click; } }
        
        private readonly System.Windows.Input.ICommand _btnSubscription_Click;
        public System.Windows.Input.ICommand btnSubscription_Click { get { return _btnSubscription_Click; } }

        #endregion Bindable properties ----------------------------------------------------------------------  
        
        
        /// <summary>
        /// Each command keeps a reference back to this page model and calls into it when executed.
        /// </summary>
        public AboutPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            this._btnSupport_Click = new AboutPageSupportCommand(this);
            this._btnSubscription_Click = new AboutPageSubscriptionCommand(this);
        }

        public override void InitializePage()
        {
            // Records the visit as a Pages feature event whose name is the text of
            // UserVisitedAboutPage.
            FeaturesServiceExtensions.SendEvent(new FeaturesDataAccess(), ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages,
                ManagementConsoleEvent.UserVisitedAboutPage.ToString());
        }

        public override void PrepareToShow()
        {
            DetermineEula();

            // Example: a build string "5.0.12" with description "Trial" gives "5.0.12, Trial"; a
            // null or empty description leaves only the build string.
            lblVersion_Value = OMCommon.GetProductBuildNumber(ExManagementConsoleServices.ProductType, "Unknown");
            string description = OMCommon.GetProductAboutDescription(ExManagementConsoleServices.ProductType);
            if (!string.IsNullOrEmpty(description))
                lblVersion_Value += ", " + description;
        }

        private void DetermineEula()
        {
            // Both panels are cleared first so a panel left visible by an earlier call cannot stay
            // on next to the new choice.
            pnlStandAloneEula_Visible = false;
            pnlSuiteEula_Visible = false;

            // Only SuiteProduct shows the suite EULA; each listed standalone type and any other
            // value (through default) shows the standalone EULA.
            switch (ExManagementConsoleServices.ProductType)
            {
                case ProductType.BackupStandAloneProduct:
                    pnlStandAloneEula_Visible = true;
                    break;
                case ProductType.SuiteProduct:
                    pnlSuiteEula_Visible = true;
                    break;
                case ProductType.TuneupStandAloneProduct:
                    pnlStandAloneEula_Visible = true;
                    break;
                case ProductType.AntivirusStandAloneProduct:
                    pnlStandAloneEula_Visible = true;
                    break;
                default:
                    pnlStandAloneEula_Visible = true;
                    break;
            }
        }

        internal void Support()
        {
            ViewNavigation.MainWindow.vmHelpPage.Show();
        }

        internal void Subscription()
        {
            ViewNavigation.MainWindow.vmSubscriptionPage.Show();
        }

        /// <summary>
        /// Runs the action of a licence information line (a page name or a link).
        /// </summary>
        internal void Action(string action)
        {
            // The action string is passed unchanged to the shared interactivity model, which
            // decides whether it names a page or a link.
            InteractivityVM.Instance.PerformAction(action);
        }

        /// <summary>
        /// Shows the page again, so the licence lines are read anew.
        /// </summary>
        internal void RefreshLicenseInfo()
        {
            Refresh();
        }
    }

    #region Support

    /// <summary>
    /// encapsulate access to the support page.
    /// </summary>
    public class AboutPageSupportCommand : System.Windows.Input.ICommand
    {
        #region Private properties ------------------------------------------
        /// <summary>
        /// Page model whose Support method runs when the command executes.
        /// </summary>
        private readonly AboutPageVM vm;
        #endregion Private properties ---------------------------------------

        /// <summary>
        /// Creates instance of the command handler
        /// </summary>
        public AboutPageSupportCommand(AboutPageVM _obj)
        {
            vm = _obj;
        }

        #region ICommand implementation -------------------------------------
        /// <summary>
        /// Handlers added here are dropped and the event is never raised; CanExecute always returns
        /// true, so the button is never disabled.
        /// </summary>
        event EventHandler System.Windows.Input.ICommand.CanExecuteChanged { add { } remove { } }

        bool System.Windows.Input.ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void System.Windows.Input.ICommand.Execute(object parameter)
        {
            vm.Support();
        }

        #endregion ICommand implementation ----------------------------------
    }
    #endregion

    #region Subscription

    /// <summary>
    /// encapsulate access to the subscription page.
    /// </summary>
    public class AboutPageSubscriptionCommand : System.Windows.Input.ICommand
    {
        #region Private properties ------------------------------------------
        /// <summary>
        /// Page model whose Subscription method runs when the command executes.
        /// </summary>
        private readonly AboutPageVM vm;
        #endregion Private properties ---------------------------------------

        /// <summary>
        /// Creates instance of the command handler
        /// </summary>
        public AboutPageSubscriptionCommand(AboutPageVM _obj)
        {
            vm = _obj;
        }

        #region ICommand implementation -------------------------------------
        /// <summary>
        /// Handlers are dropped and the event is never raised, matching a CanExecute that is always
        /// true.
        /// </summary>
        event EventHandler System.Windows.Input.ICommand.CanExecuteChanged { add { } remove { } }

        bool System.Windows.Input.ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void System.Windows.Input.ICommand.Execute(object parameter)
        {
            vm.Subscription();
        }

        #endregion ICommand implementation ----------------------------------
    }
    #endregion
}
