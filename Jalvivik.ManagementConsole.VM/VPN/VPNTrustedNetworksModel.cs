/*
 * Model classes for the trusted networks list. NetworkCategoryModel pairs a numeric category ID
 * with its description. TrustedNetworkModel wraps one TrustedNetworkItem with display fields, a
 * committed category and an edit copy, and has commands that enter edit mode, commit the edit copy
 * or restore it. VPNTrustedNetworksModel holds the observable list of these items and resets its
 * title whenever the list property raises a change, including item and membership changes
 * forwarded from the list.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.VPN;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    public class NetworkCategoryModel
    {
        public int CategoryID { get; set; }
        public string CategoryDesc { get; set; }
    }

    public class TrustedNetworkModel : BaseModel
    {
        NetworkCategoryModel _cat;
        public NetworkCategoryModel NetworkCategory
        {
            get
            {
                return _cat;
            }
            set
            {
                _cat = value;
                NotifyPropertyChanged("NetworkCategory");
            }
        }

        /// <summary>
        /// Category chosen while editing; it becomes NetworkCategory only when the save command
        /// runs, and the cancel command copies NetworkCategory back into it.
        /// </summary>
        NetworkCategoryModel _catEdit;
        public NetworkCategoryModel NetworkCategoryForEdit
        {
            get
            {
                return _catEdit;
            }
            set
            {
                _catEdit = value;
                NotifyPropertyChanged("NetworkCategoryForEdit");
            }
        }

        /// <summary>
        /// The category list passed to From, offered as the choices when editing.
        /// </summary>
        public List<NetworkCategoryModel> NetworkCategories { get; set; }

        bool _isEdit;
        public bool IsEdit
        {
            get { return _isEdit; }
            set
            {
                _isEdit = value;
                NotifyPropertyChanged("IsEdit");
            }
        }        

        /// <summary>
        /// The underlying item; the view model writes the committed category ID back into it before
        /// saving.
        /// </summary>
        public TrustedNetworkItem daItem { get; set; }

        public string Name { get; set; }
        public bool IsConnected { get; set; }
        public bool IsSecured { get; set; }


        public ICommand btnEdit_Click { get; set; }
        public ICommand btnSave_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }

        public TrustedNetworkModel()
        {
            this.btnEdit_Click = new RelayCommand(() => { IsEdit = true; });
            this.btnSave_Click = new RelayCommand(() => { NetworkCategory = NetworkCategoryForEdit; IsEdit = false; });
            this.btnCancel_Click = new RelayCommand(() => { NetworkCategoryForEdit = NetworkCategory; IsEdit = false; });
        }

        /// <summary>
        /// Picks the category whose ID equals the item's networkCategory cast to int, so an item
        /// with category value 2 gets the model with CategoryID 2; if none matches, both category
        /// properties are null. IsSecured is true for any password strength other than None.
        /// </summary>
        public static TrustedNetworkModel From(TrustedNetworkItem item, List<NetworkCategoryModel> categories)
        {
            var cat = categories.FirstOrDefault((c) => c.CategoryID == (int)item.networkCategory);

            return new TrustedNetworkModel()
            {
                daItem = item,
                Name = item.DisplayName,
                IsConnected = item.curentllyConnected,
                IsSecured = item.passwordStrength != PasswordStrength.None,
                NetworkCategory = cat,
                NetworkCategoryForEdit = cat,
                NetworkCategories = categories
            };
        }
    }   

    public class VPNTrustedNetworksModel : BaseModel
    {
        ObservableItemCollection<TrustedNetworkModel> _listTrustedNetworks;
        public ObservableItemCollection<TrustedNetworkModel> listTrustedNetworks
        {
            get
            {
                return this._listTrustedNetworks;
            }
            set
            {
                if (this._listTrustedNetworks != value)
                {
                    this._listTrustedNetworks = value;
                    NotifyPropertyChanged("listTrustedNetworks");

                    if (this._listTrustedNetworks != null)
                    {
                        // Item edits, and adds or removes in the new list, re-raise the
                        // listTrustedNetworks notification, so bindings on the whole list and the
                        // title refresh.
                        this._listTrustedNetworks.ItemChanged += (sender, e) => { NotifyPropertyChanged("listTrustedNetworks"); };
                        this._listTrustedNetworks.CollectionChanged += (sender, e) => { NotifyPropertyChanged("listTrustedNetworks"); };
                    }
                }
            }
        }

        string _lblTitle_Text;
        public string lblTitle_Text
        {
            get
            {
                return _lblTitle_Text;
            }
            set
            {
                _lblTitle_Text = value;
                NotifyPropertyChanged("lblTitle_Text");
            }
        }

        void SetTitle()
        {
            // The title comes from a resource key alone and does not depend on the list's
            // contents, though it is set again on every list change.
            lblTitle_Text = BaseVM.Resx("JID_MC_TITLE_VPM_TRUSTED_NETWORK_N");
        }

        public VPNTrustedNetworksModel()
        {
            // Listening to its own notifications routes list changes into SetTitle.
            this.PropertyChanged += VPNTrustedNetworksModel_PropertyChanged;
        }

        private void VPNTrustedNetworksModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(listTrustedNetworks))
            {
                SetTitle();
            }
        }
    }
}
