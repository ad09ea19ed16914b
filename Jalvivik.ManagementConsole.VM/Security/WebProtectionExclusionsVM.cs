/*
 * Edits the malware plugin's exclude list. PrepareToShow reads the exclude-list policy, unpacks
 * the stored JSON string list from a GenericPacket and wraps it in a fresh model. Add, remove and
 * remove-all change only this in-memory list, each time assigning a new ObservableCollection so
 * the lstExclusions property notification fires. PrepareToSave serializes the list into a new
 * packet and sends it through SetPolicies. The save and cancel commands call the base Save and
 * Refresh methods.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class WebProtectionExclusionsVM : BaseVM
    {
        public class WebProtectionExclusionsModel : BaseModel
        {
            private ObservableCollection<string> _lstExclusions;
            public ObservableCollection<string> lstExclusions { get { return _lstExclusions; } set { if (value != _lstExclusions) { _lstExclusions = value; NotifyPropertyChanged("lstExclusions"); } } }
        }


        private string _txtToAdd_Text;
        /// <summary>
        /// Besides notifying, the setter recomputes btnAdd_Enabled from the trimmed text, so a
        /// whitespace-only entry such as three spaces leaves the add button disabled.
        /// </summary>
        public string txtToAdd_Text { get { return _txtToAdd_Text; } set { if (value != _txtToAdd_Text) { _txtToAdd_Text = value; NotifyPropertyChanged("txtToAdd_Text"); btnAdd_Enabled = !String.IsNullOrEmpty(txtToAdd_Text.Trim()); } } }

        private bool _btnAdd_Enabled;
        public bool btnAdd_Enabled { get { return _btnAdd_Enabled; } set { if (value != _btnAdd_Enabled) { _btnAdd_Enabled = value; NotifyPropertyChanged("btnAdd_Enabled"); } } }

        private bool _pnlWarning_Visible;
        /// <summary>
        /// Unlike the guarded setters above, this setter and the next notify on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public bool pnlWarning_Visible { get { return _pnlWarning_Visible; } set { _pnlWarning_Visible = value; NotifyPropertyChanged("pnlWarning_Visible"); } }

        private string _lblWarning_Text;
        public string lblWarning_Text { get { return _lblWarning_Text; } set { _lblWarning_Text = value; NotifyPropertyChanged("lblWarning_Text"); } }

        public ICommand btnAdd { get; set; }
        public ICommand btnCancel { get; set; }
        public ICommand btnSave { get; set; }
        public ICommand btnRemoveAll { get; set; }
        public ICommand btnRemove { get; set; }
        public ICommand btnWarningOK_Click { get; set; }
        public ICommand btnRefresh_Click { get; set; }

        public WebProtectionExclusionsVM(BaseVM parent, ViewMode viewMode = ViewMode.View) : base(parent, viewMode)
        {
            btnAdd = new Controls.RelayCommand(AddExclusion);
            btnCancel = new Controls.RelayCommand(CancelExecute);
            btnSave = new Controls.RelayCommand(SaveExecute);
            btnRemove = new Controls.RelayCommand<string>(RemoveExecute);
            btnRemoveAll = new Controls.RelayCommand(RemoveAllExecute);
            btnRefresh_Click = new Controls.RelayCommand(() => Refresh());
            btnWarningOK_Click = new Controls.RelayCommand(() => { pnlWarning_Visible = false; });
        }

        private void RemoveExecute(string toRemove)
        {
            var mdl = Model as WebProtectionExclusionsModel;
            // List.Remove drops only the first exact match: ["a.com","b.com"] minus "a.com"
            // becomes ["b.com"]. A value not present leaves the contents as they were, but a new
            // collection is still assigned.
            var toRemain = mdl.lstExclusions.ToList();
            toRemain.Remove(toRemove);
            mdl.lstExclusions = new ObservableCollection<string>(toRemain);
        }

        private void RemoveAllExecute()
        {
            (Model as WebProtectionExclusionsModel).lstExclusions = new ObservableCollection<string>();
        }

        private static bool IsValidDomainName(string name)
        {
            // Uri.CheckHostName returns Unknown for empty or malformed names and accepts DNS names
            // as well as IPv4 and IPv6 addresses. "example.com" passes; "bad name", with its
            // space, fails.
            return Uri.CheckHostName(name) != UriHostNameType.Unknown;
        }

        private void SaveExecute()
        {
            Save();
        }

        private void CancelExecute()
        {
            Refresh();
        }

        private void AddExclusion()
        {
            // Validation and storage both use the trimmed text, so " a.com " is stored as "a.com".
            var txtToAdd = txtToAdd_Text.Trim();
            if (String.IsNullOrEmpty(txtToAdd))
                return;

            // Invalid input shows the warning panel and leaves both the text box and the list
            // untouched.
            if (!IsValidDomainName(txtToAdd))
            {
                pnlWarning_Visible = true;
                lblWarning_Text = Resx("JID_MC_MSG_WEB_SHIELD_EXCLUSIONS_INVALID_DOMAIN");
                return;
            }

            var mdl = Model as WebProtectionExclusionsModel;
            var toRemain = mdl.lstExclusions.ToList();
            // Contains uses exact, case-sensitive string equality, so "A.com" and "a.com" are both
            // kept. When the value is a duplicate, nothing changes and the text box stays filled.
            if (!toRemain.Contains(txtToAdd))
            {
                toRemain.Add(txtToAdd);
                mdl.lstExclusions = new ObservableCollection<string>(toRemain);
                txtToAdd_Text = "";
            }
        }

        public override void PrepareToShow()
        {
            pnlWarning_Visible = false;
            // Clearing the text through its setter also disables the add button; the next line
            // sets the same state directly.
            txtToAdd_Text = "";
            btnAdd_Enabled = false;

            var da = new FeaturesDataAccess();
            var resp = da.GetPolicies(FeatureType.MalwarePluginFeature, new List<string> { Protocol.MalwarePlugin.SubTypeExcludeList });
            // An empty or null response throws, and no model is built.
            if (resp == null || resp.Count == 0)
            {
                throw new Exception("GetPolicies(MalwarePlugin, SubTypeExcludeList) did not return a string at index 0");
            }

            var pck = new GenericPacket();
            pck.GetPacket(resp[0]);
            // Only the first response entry is read, and the exclude-list value stored in it must
            // be a JSON array of strings.
            var lstExclusions = NewtonsoftHelper.DeserializeObject<List<String>>(pck.GetStored(Protocol.MalwarePlugin.SubTypeExcludeList));

            // The new model replaces any unsaved edits made to the previous list.
            Model = new WebProtectionExclusionsModel
            {
                lstExclusions = new ObservableCollection<string>(lstExclusions)
            };
        }

        public override void PrepareToSave()
        {
            var mdl = Model as WebProtectionExclusionsModel;

            var genPacket = new GenericPacket();
            // The packet is tagged with the malware plugin type, the exclude-list subtype and the
            // plugin channel ID before the list is stored under the same subtype key.
            genPacket.Set(Protocol.MalwarePlugin.Type, Protocol.MalwarePlugin.SubTypeExcludeList, Protocol.MalwarePlugin.MalwarePluginChannelID);
            genPacket.Store(Protocol.MalwarePlugin.SubTypeExcludeList, NewtonsoftHelper.SerializesObject(mdl.lstExclusions.ToList()));

            var da = new FeaturesDataAccess();
            // The whole list is sent as one packet, so the stored exclude list becomes exactly the
            // current in-memory list.
            da.SetPolicies(FeatureType.MalwarePluginFeature, new GenericPacket[] { genPacket });
        }
    }
}
