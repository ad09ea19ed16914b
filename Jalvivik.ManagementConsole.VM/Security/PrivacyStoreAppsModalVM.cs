/*
 * Drives a modal that lists the installed store apps able to use the camera or microphone, from
 * which apps can be selected. ShowModal asks the service for an apps snapshot and wraps each app
 * in a CamMicExclusionRecord in DisplayName order. It then resets the capability filter so every
 * app shows. The view model listens to its own property changes: any change to the list or one of
 * its items recomputes btnApply_Enabled, and a change of lstCapabilites_Value recomputes each
 * item's visibility. Apply and Cancel only raise events with null arguments, leaving every
 * reaction to their subscribers.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.AppsMgr;
using Jalvivik.ObjectModule.Net;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class PrivacyStoreAppsModalVM : BaseVM
    {
        private ObservableItemCollection<CamMicExclusionRecord> _listStoreApps;
        public event EventHandler Cancel;
        public event EventHandler Apply;

        public ObservableItemCollection<CamMicExclusionRecord> listStoreApps
        {
            get
            {
                return _listStoreApps;
            }
            set
            {
                if (_listStoreApps != value)
                {
                    _listStoreApps = value;
                    NotifyPropertyChanged("listStoreApps");

                    if (_listStoreApps != null)
                    {
                        // Re-raising listStoreApps on item and collection changes sends a newly
                        // selected or added app through the PropertyChanged handler, which keeps
                        // btnApply_Enabled current.
                        _listStoreApps.ItemChanged += (sender, e) => 
                            NotifyPropertyChanged("listStoreApps"); 
                        _listStoreApps.CollectionChanged += (sender, e) =>
                            NotifyPropertyChanged("listStoreApps"); 
                    }
                }
            }
        }

        private bool _pnlFailed_Visible;
        public bool pnlFailed_Visible
        {
            get { return _pnlFailed_Visible; }
            set
            {
                _pnlFailed_Visible = value;
                NotifyPropertyChanged("pnlFailed_Visible");
            }
        }

        public bool LoadComplete { get; set; }

        private bool _btnApply_Enabled;
        public bool btnApply_Enabled
        {
            get { return _btnApply_Enabled; }
            set
            {
                _btnApply_Enabled = value;
                NotifyPropertyChanged("btnApply_Enabled");
            }
        }

        private string _lstCapabilites_Value;
        public string lstCapabilites_Value
        {
            get { return _lstCapabilites_Value; }
            set
            {
                // This setter, like those of pnlFailed_Visible and btnApply_Enabled, notifies even
                // when the value is unchanged. Assigning "CamMic" again in ShowModal therefore
                // still reruns the visibility filter.
                _lstCapabilites_Value = value;
                NotifyPropertyChanged("lstCapabilites_Value");
            }
        }

        private readonly ICommand _btnApply_Click;
        private readonly ICommand _btnCancel_Click;

        public ICommand btnApply_Click
        {
            get { return _btnApply_Click; }
        }

        public ICommand btnCancel_Click
        {
            get { return _btnCancel_Click; }
        }

        public PrivacyStoreAppsModalVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // The handler is subscribed before any list exists, so the first listStoreApps
            // assignment in ShowModal already sets btnApply_Enabled.
            PropertyChanged += PrivacyStoreAppsModalVM_PropertyChanged;

            _btnApply_Click = new RelayCommand(ApplyExecute);
            _btnCancel_Click = new RelayCommand(CancelExecute);
        }

        private void PrivacyStoreAppsModalVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "listStoreApps")
            {
                // Apply is enabled while at least one app is selected, and a null or empty list
                // disables it. Example: three apps with one selected gives true.
                btnApply_Enabled = (listStoreApps != null && listStoreApps.Any(app => app.IsSelected));
            }

            if (e.PropertyName == "lstCapabilites_Value")
            {
                // A filter change before the first load is ignored. ShowModal sets the filter
                // again once a list has been assigned.
                if (listStoreApps == null) return;
                foreach (var item in listStoreApps)
                {
                    // "CamMic" shows every app. "Cam" shows apps that can use the camera, and
                    // "Mic" shows apps that can use the microphone, so apps with both show under
                    // each. Any other value hides all apps.
                    item.IsVisible = (this.lstCapabilites_Value == "CamMic" ||
                                      (this.lstCapabilites_Value == "Cam" && item.IsCamCapable) ||
                                      (this.lstCapabilites_Value == "Mic" && item.IsMicCapable)
                                      );
                }
            }
        }

        public void ShowModal()
        {
            ShowProgress(() => 
            {
                try
                {
                    FeaturesDataAccess dataAccess = new FeaturesDataAccess();

                    SystemAppsSnapshotPacket request = new SystemAppsSnapshotPacket();
                    string sid = InteractivityVM.Instance.SID;
                    // The request names the current interactive user by SID and combines the
                    // camera and microphone capabilities into one flag value.
                    request.SetRequest(sid, AppCapability.Camera | AppCapability.Mic);

                    // The snapshot request goes out as a policy query on the object-access
                    // feature, and the answer is read from the first returned entry. An empty
                    // answer throws at result[0] and ends in the catch below.
                    var result = dataAccess.GetPolicies(FeatureType.ObjectAccess, new System.Collections.Generic.List<string>() { request.ToJson() });

                    SystemAppsSnapshotPacket response = new SystemAppsSnapshotPacket();
                    response.GetPacket(result[0]);

                    var newList = response.SystemApps.Select(app => new CamMicExclusionRecord(new AppExcludeItem(app, true, true, -1))).OrderBy(a=>a.DisplayName).ToList();

                    // The empty list is still assigned, but an empty snapshot shows the failure
                    // panel just like an error does.
                    listStoreApps = new ObservableItemCollection<CamMicExclusionRecord>(newList);
                    if (listStoreApps.Count == 0)
                        pnlFailed_Visible = true;
                }
                catch (Exception ex)
                {                                        
                    // Any exception is logged and shows the failure panel, including one from
                    // parsing the response. listStoreApps keeps whatever it held before.
                    Logger.Instance.Error(ex);
                    pnlFailed_Visible = true;
                }

                // Runs after success and after failure. The filter goes back to showing every app,
                // and LoadComplete is set even when loading failed, so it marks a finished
                // attempt, not a successful load.
                lstCapabilites_Value = "CamMic";
                LoadComplete = true;
            }, Resx("JID_MC_MSG_PRIVACY_LOADING_APPS"));
        }

        private void ApplyExecute()
        {
            // Copying the delegate before the null check means a handler removed between the check
            // and the call cannot cause a null invocation. Subscribers always receive a null
            // sender and null args.
            EventHandler handler = Apply;
            if (handler != null)
                handler(null, null);
        }

        private void CancelExecute()
        {
            EventHandler handler = Cancel;
            if (handler != null)
                handler(null, null);
        }
    }
}
