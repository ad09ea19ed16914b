/*
 * Holds proxy settings for editing and moves them between the UI and stored policy. WSAProxyModel
 * converts between a ProxySettingsWSA object and string fields for list and text boxes; FromDA is
 * used on load and ToDA on save. ProxySettingsVM loads the packet into its Model in GetSettingsDA
 * and saves the Model in SetSettingsDA. It also drives a saved label that any other property
 * change clears. The Apply command saves and then shows the label only on success, and the Cancel
 * command hides the label and reloads from the store.
 */
using System;

using System.Windows.Input;
using System.ComponentModel;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ObjectModule.Reports;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Packets.Policies;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Settings
{
    /// <summary>
    /// Editable proxy fields. The two list values hold enum members as their integer text, such as
    /// "0".
    /// </summary>
    public class WSAProxyModel : BaseModel
    {
        /// <summary>
        /// The default "0" keeps ToDA's int.Parse working on a model that was never loaded.
        /// </summary>
        private string _lstProxtType_Value = "0";
        private string _lstProxtAuthentication_Value = "0";
        public string lstProxtType_Value
        {
            get { return _lstProxtType_Value; }
            set { if (value != _lstProxtType_Value) { _lstProxtType_Value = value; NotifyPropertyChanged("lstProxtType_Value"); } }
        }
        public string lstProxtAuthentication_Value
        {
            get { return _lstProxtAuthentication_Value; }
            set { if (value != _lstProxtAuthentication_Value) { _lstProxtAuthentication_Value = value; NotifyPropertyChanged("lstProxtAuthentication_Value"); } }
        }


        private string _txtProxyHost_Text;
        public string txtProxyHost_Text
        {
            get { return _txtProxyHost_Text; }
            set { if (value != _txtProxyHost_Text) { _txtProxyHost_Text = value; NotifyPropertyChanged("txtProxyHost_Text"); } }
        }


        private string _txtProxyPort_Text;
        public string txtProxyPort_Text
        {
            get { return _txtProxyPort_Text; }
            set { if (value != _txtProxyPort_Text) { _txtProxyPort_Text = value; NotifyPropertyChanged("txtProxyPort_Text"); } }
        }

        private string _txtProxyUsername_Text;
        public string txtProxyUsername_Text
        {
            get { return _txtProxyUsername_Text; }
            set { if (value != _txtProxyUsername_Text) { _txtProxyUsername_Text = value; NotifyPropertyChanged("txtProxyUsername_Text"); } }
        }

        private string _txtProxyPassword_Text;
        public string txtProxyPassword_Text
        {
            get { return _txtProxyPassword_Text; }
            set { if (value != _txtProxyPassword_Text) { _txtProxyPassword_Text = value; NotifyPropertyChanged("txtProxyPassword_Text"); } }
        }


        /// <summary>
        /// Builds a model from stored settings. Enums become integer strings, and a port of 0 or -1
        /// becomes empty text, so an unset port shows a blank box. For example, Port 8080 becomes
        /// "8080" and Port -1 becomes "".
        /// </summary>
        public static WSAProxyModel FromDA(ProxySettingsWSA obj)
        {
            return new WSAProxyModel
            {
                lstProxtType_Value = ((int)obj.Type).ToString(),
                lstProxtAuthentication_Value = ((int)obj.AuthType).ToString(),
                txtProxyHost_Text = obj.Server,
                txtProxyPort_Text = (obj.Port == 0 || obj.Port == -1) ? string.Empty : obj.Port.ToString(),
                txtProxyUsername_Text = obj.UserName,
                txtProxyPassword_Text = obj.Password
            };
        }

        /// <summary>
        /// Converts back to stored settings. The list strings go through int.Parse, which throws on
        /// non-numeric text; SetSettingsDA catches that. The enum casts accept any integer without
        /// checking that it is a defined member.
        /// </summary>
        public ProxySettingsWSA ToDA()
        {
            int port = -1;
            // int.TryParse writes 0 on failure, so an empty or non-numeric port is sent as 0, not
            // -1. FromDA shows 0 as empty again, so a blank port round-trips as blank.
            int.TryParse(txtProxyPort_Text, out port);

            return new ProxySettingsWSA
            {
                Type = (ProxySettingsWSA.ProxyType)int.Parse(lstProxtType_Value),
                AuthType = (ProxySettingsWSA.AuthenticationType)int.Parse(lstProxtAuthentication_Value),
                Server = txtProxyHost_Text,
                Port = port,
                UserName = txtProxyUsername_Text,
                Password = txtProxyPassword_Text
            };
        }
    }

    /// <summary>
    /// View model for the proxy tab. Its data comes through Model, which is replaced on each load,
    /// while its own properties back checkboxes, text boxes and the saved label.
    /// </summary>
    public class ProxySettingsVM : BaseVM, IDisposable
    {

        #region INotifyPropertyChanged
        private bool _chkUseProxyServer_IsEnabled = true;
        public bool chkUseProxyServer_IsEnabled
        {
            get { return _chkUseProxyServer_IsEnabled; }
            set { if (value != _chkUseProxyServer_IsEnabled) { _chkUseProxyServer_IsEnabled = value; NotifyPropertyChanged("chkUseProxyServer_IsEnabled"); } }
        }

        private bool _chkUseProxyServer_Checked;
        public bool chkUseProxyServer_Checked
        {
            get { return _chkUseProxyServer_Checked; }
            set { if (value != _chkUseProxyServer_Checked) { _chkUseProxyServer_Checked = value; NotifyPropertyChanged("chkUseProxyServer_Checked"); } }
        }

        private bool _chkManuallySetProxyServer_Checked;
        public bool chkManuallySetProxyServer_Checked
        {
            get { return _chkManuallySetProxyServer_Checked; }
            set { if (value != _chkManuallySetProxyServer_Checked) { _chkManuallySetProxyServer_Checked = value; NotifyPropertyChanged("chkManuallySetProxyServer_Checked"); } }
        }

        private string _txtProxyServerAddress_Text = string.Empty;
        public string txtProxyServerAddress_Text
        {
            get { return _txtProxyServerAddress_Text; }
            set { if (value != _txtProxyServerAddress_Text) { _txtProxyServerAddress_Text = value; NotifyPropertyChanged("txtProxyServerAddress_Text"); } }
        }

        private string _txtProxyServerPort_Text = string.Empty;
        /// <summary>
        /// Only integer text in 0..65535 is accepted; anything else, including empty text, is
        /// silently ignored and the previous text kept. For example, "8080" is stored, but "70000"
        /// and "abc" are not.
        /// </summary>
        public string txtProxyServerPort_Text
        {

            get { return _txtProxyServerPort_Text; }
            set
            {
                int port;

                if (value != _txtProxyServerPort_Text && int.TryParse(value, out port)
                    && (port >= 0) && (port <= 65535))
                {
                    _txtProxyServerPort_Text = value;
                    NotifyPropertyChanged("txtProxyServerPort_Text");
                }
            }
        }

        private bool _chkUseAuthentication_Checked;
        public bool chkUseAuthentication_Checked
        {
            get { return _chkUseAuthentication_Checked; }
            set { if (value != _chkUseAuthentication_Checked) { _chkUseAuthentication_Checked = value; NotifyPropertyChanged("chkUseAuthentication_Checked"); } }
        }

        private string _txtProxyServerUsername_Text = string.Empty;
        public string txtProxyServerUsername_Text
        {
            get { return _txtProxyServerUsername_Text; }
            set { if (value != _txtProxyServerUsername_Text) { _txtProxyServerUsername_Text = value; NotifyPropertyChanged("txtProxyServerUsername_Text"); } }
        }

        private string _txtProxyServerPassword_Text = string.Empty;
        public string txtProxyServerPassword_Text
        {
            get { return _txtProxyServerPassword_Text; }
            set { if (value != _txtProxyServerPassword_Text) { _txtProxyServerPassword_Text = value; NotifyPropertyChanged("txtProxyServerPassword_Text"); } }
        }

        private bool _lblChangesSaved_Show;
        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set { if (value != _lblChangesSaved_Show) { _lblChangesSaved_Show = value; NotifyPropertyChanged("lblChangesSaved_Show"); } }
        }

        private readonly ICommand _btnApply_Click;
        public ICommand btnApply_Click { get { return _btnApply_Click; } }

        private readonly ICommand _btnCancel_Click;
        public ICommand btnCancel_Click { get { return _btnCancel_Click; } }
        #endregion

        public ProxySettingsVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            // Subscribes to its own change notices so that edits hide the saved label.
            this.PropertyChanged += new PropertyChangedEventHandler(ProxySettingsVM_PropertyChanged);
            _btnApply_Click = new ProxySettingsApplyCommand(this);
            _btnCancel_Click = new ProxySettingsCancelCommand(this);
        }
        void IDisposable.Dispose()
        {
            Logger.Instance.Trace(this.GetType() + " Disposed");
        }

        public override void PrepareToShow()
        {
            GetSettingsDA();
        }

        /// <summary>
        /// Any notice other than the label's own clears the label, so the label never stays visible
        /// after an edit. Excluding the label's own name stops it from clearing itself when set
        /// true.
        /// </summary>
        private void ProxySettingsVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "lblChangesSaved_Show")
                lblChangesSaved_Show = false;
        }

        /// <summary>
        /// Result of the last SetSettingsDA. It is reset to false at the start of that method, so a
        /// thrown error leaves it false.
        /// </summary>
        private bool _settingsSaved;

        /// <summary>
        /// The label is set after the save and is shown only when SetSettingsDA completed the save.
        /// </summary>
        internal void Apply()
        {
            SetSettingsDA();
            lblChangesSaved_Show = _settingsSaved;
        }

        /// <summary>
        /// Hides the label first, then reloads stored settings over the model, discarding unsaved
        /// edits.
        /// </summary>
        internal void Cancel()
        {
            this.lblChangesSaved_Show = false;
            GetSettingsDA();
        }
        /// <summary>
        /// Replaces Model with a fresh WSAProxyModel from the stored packet. A null packet throws
        /// and is not caught here, so the exception reaches whoever called PrepareToShow or Cancel.
        /// </summary>
        internal void GetSettingsDA()
        {
            var featuresDataAccess = new FeaturesDataAccess();
            var packet = featuresDataAccess.GetPolicies<WSAProxySettingsPacket>(ExManagementConsoleServices.GetProductFeature(), Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypeProxySetting);
            if (packet == null)
            {
                throw new Exception("FeaturesDataAccess.GetPolicies returned null");
            }

            Model = WSAProxyModel.FromDA(packet.Proxy);
        }
        /// <summary>
        /// Builds a new packet holding only the proxy section from the model and stores it. If
        /// Model is not a WSAProxyModel, mdl is null and ToDA throws, which the catch logs.
        /// </summary>
        internal void SetSettingsDA()
        {
            _settingsSaved = false;
            try
            {
                var featuresDataAccess = new FeaturesDataAccess();
                WSAProxyModel mdl = Model as WSAProxyModel;
                WSAProxySettingsPacket packet = new WSAProxySettingsPacket
                {
                    Proxy = mdl.ToDA()
                };

                _settingsSaved = featuresDataAccess.SetPolicies(ExManagementConsoleServices.GetProductFeature(), packet);
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown; the saved flag stays false so Apply can tell.
                Logger.Instance.Error("Error – " + e, false);
            }

        }
    }

    /// <summary>
    /// Apply command. It runs through ExecuteWithAuthorization from BaseCommand rather than
    /// implementing ICommand directly.
    /// </summary>
    public class ProxySettingsApplyCommand : BaseCommand
    {
        private readonly ProxySettingsVM vm;

        public ProxySettingsApplyCommand(ProxySettingsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.Apply();
        }

    }


    /// <summary>
    /// Cancel command with no authorization step. It is always enabled, since CanExecuteChanged
    /// ignores subscribers and CanExecute returns true.
    /// </summary>
    public class ProxySettingsCancelCommand : ICommand
    {
        private readonly ProxySettingsVM vm;

        public ProxySettingsCancelCommand(ProxySettingsVM _obj)
        {
            vm = _obj;
        }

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
