/*
 * Drives the license banner. PrepareToShow reads InteractivityVM.Instance.Banner and splits its
 * text into the parts before, inside and after the highlighted phrase. It also sets the button's
 * text, visibility and parameter and the severity, each property notifying only when its value
 * changes. The banner button runs LicenseAlertActionCommand, which passes its parameter to Action.
 * Action either opens the subscription page or reports a banner event and hands the parameter to
 * InteractivityVM.Instance.PerformAction.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.Entitlement.EntitlementResponse;
using Jalvivik.ObjectModule.Net;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class LicenseAlertVM : BaseVM
    {
        public LicenseAlertVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnAction_Click = new LicenseAlertActionCommand(this);
        }

        private readonly ICommand _btnAction_Click;
        public ICommand btnAction_Click { get { return _btnAction_Click; } }
        /// <summary>
        /// Text before the highlighted phrase, or the whole banner text when there is no highlight.
        /// </summary>
        private string _lblPreHighlighted_Text;
        public string lblPreHighlighted_Text
        {
            get { return _lblPreHighlighted_Text; }
            set
            {
                if (value != _lblPreHighlighted_Text)
                {
                    _lblPreHighlighted_Text = value;
                    NotifyPropertyChanged("lblPreHighlighted_Text");
                }
            }
        }

        private bool _lblHighlighted_Visible;
        public bool lblHighlighted_Visible
        {
            get { return _lblHighlighted_Visible; }
            set
            {
                if (value != _lblHighlighted_Visible)
                {
                    _lblHighlighted_Visible = value;
                    NotifyPropertyChanged("lblHighlighted_Visible");
                }
            }
        }

        private string _lblHighlighted_Text;
        public string lblHighlighted_Text
        {
            get { return _lblHighlighted_Text; }
            set
            {
                if (value != _lblHighlighted_Text)
                {
                    _lblHighlighted_Text = value;
                    NotifyPropertyChanged("lblHighlighted_Text");
                }
            }
        }

        /// <summary>
        /// Text after the highlighted phrase; empty when there is no highlight.
        /// </summary>
        private string _lblPostHighlighted_Text;
        public string lblPostHighlighted_Text
        {
            get { return _lblPostHighlighted_Text; }
            set
            {
                if (value != _lblPostHighlighted_Text)
                {
                    _lblPostHighlighted_Text = value;
                    NotifyPropertyChanged("lblPostHighlighted_Text");
                }
            }
        }

        private string _btnAction_Text;
        public string btnAction_Text
        {
            get { return _btnAction_Text; }
            set
            {
                if (value != _btnAction_Text)
                {
                    _btnAction_Text = value;
                    NotifyPropertyChanged("btnAction_Text");
                }
            }
        }

        private bool _btnAction_Visible;
        public bool btnAction_Visible
        {
            get { return _btnAction_Visible; }
            set
            {
                if (value != _btnAction_Visible)
                {
                    _btnAction_Visible = value;
                    NotifyPropertyChanged("btnAction_Visible");
                }
            }
        }

        private string _btnAction_Parameter;
        public string btnAction_Parameter
        {
            get { return _btnAction_Parameter; }
            set
            {
                if (value != _btnAction_Parameter)
                {
                    _btnAction_Parameter = value;
                    NotifyPropertyChanged("btnAction_Parameter");
                }
            }
        }

        private string _lblHighlighted_Severity;
        public string lblHighlighted_Severity
        {
            get { return _lblHighlighted_Severity; }
            set
            {
                if (value != _lblHighlighted_Severity)
                {
                    _lblHighlighted_Severity = value;
                    NotifyPropertyChanged("lblHighlighted_Severity");
                }
            }
        }

        /// <summary>
        /// Without a banner, a blank line is used instead, so the labels are cleared and the button
        /// hidden rather than keeping old values.
        /// </summary>
        public override void PrepareToShow()
        {
            ReportLine l = InteractivityVM.Instance.Banner;
            if (l == null)
                l = new ReportLine
                {
                    ButtonAction = "",
                    ButtonName = "",
                    ShowButton = false,
                    HighlightedText = null,
                    Text = ""
                };

            // With no highlight, the full text goes into the first label and the other two are
            // emptied.
            if (string.IsNullOrEmpty(l.HighlightedText))
            {
                lblPreHighlighted_Text = l.Text;
                lblHighlighted_Visible = false;
                lblHighlighted_Text = String.Empty;
                lblPostHighlighted_Text = String.Empty;
            }
            else
            {
                // The text is cut at the first occurrence of the highlighted phrase, which is
                // expected to appear in Text. Example: Text "Your license expires in 5 days" with
                // HighlightedText "5 days" finds index 24. That gives "Your license expires in "
                // before, "5 days" highlighted, and Remove(0, 30) leaves an empty rest.
                lblPreHighlighted_Text = l.Text.Remove(l.Text.IndexOf(l.HighlightedText));
                // Always true in this branch, since the empty case was handled above.
                lblHighlighted_Visible = !String.IsNullOrEmpty(l.HighlightedText);
                lblHighlighted_Text = l.HighlightedText;
                lblPostHighlighted_Text = l.Text.Remove(0, l.Text.IndexOf(l.HighlightedText) + l.HighlightedText.Length);
            }
            btnAction_Text = l.ButtonName;
            btnAction_Visible = l.ShowButton;
            btnAction_Parameter = l.ButtonAction;
            lblHighlighted_Severity = l.Severity.ToString();
        }

        /// <summary>
        /// Handles a banner button click. The subscription action only opens the subscription page.
        /// Any other action is first reported as a license event when the button has text, then
        /// passed to InteractivityVM.Instance.PerformAction.
        /// </summary>
        internal void Action(string param)
        {
            if (param == EntitlementAction.Action.NavigateToSubscriptionPage.ToString())
            {
                ViewNavigation.MainWindow.vmSubscriptionPage.Show(null);
            }
            else
            {
                if (btnAction_Text != null)
                {
                    // Each underscore in the event's string form is replaced by the button text,
                    // so the reported value carries the button's label.
                    string action_Value = LicenseEvent.BACKGROUND_BANNER_ACTION.ToString().Replace("_", btnAction_Text);
                    FeaturesDataAccess fda = new FeaturesDataAccess();
                    fda.SendEvent(ObjectModule.ExManagementConsoleServices.GetProductFeature(), EventFeatureID.License, action_Value);
                }
                InteractivityVM.Instance.PerformAction(param);
            }
        }
    }

    /// <summary>
    /// Always-enabled command for the banner button. Execute passes its parameter's ToString text
    /// to LicenseAlertVM.Action, so a parameter must be bound.
    /// </summary>
    public class LicenseAlertActionCommand : ICommand
    {
        private readonly LicenseAlertVM vm;
        public LicenseAlertActionCommand(LicenseAlertVM _obj)
        {
            vm = _obj;
        }

        #region ICommand Members

        /// <summary>
        /// Handlers are dropped, so the command never signals a change and the button stays
        /// enabled.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Action(parameter.ToString());
        }

        #endregion
    }
}
