/*
 * Drives the trusted networks page. PrepareToShow loads the networks and their categories from
 * FeaturesDataAccess into a VPNTrustedNetworksModel. PrepareToSave writes the committed categories
 * back into the underlying items and sends the whole list as one generic VPN policy packet.
 * Removing items and saving a changed category both save at once, while Cancel and Refresh reload.
 * Sorting by name or category replaces the list with a reordered copy on the dispatcher, and
 * repeated clicks on the same column flip the direction; InitializePage resets the sort state.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.VPN;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.VPN
{
    public class VPNTrustedNetworksVM : BaseVM
    {
        /// <summary>
        /// Sort state kept across clicks: the last column sorted and whether it is currently
        /// ascending.
        /// </summary>
        bool _ascending;
        string _lastSort;

        public ICommand btnRefresh_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }
        public ICommand btnSave_Click { get; set; }
        public ICommand btnRemoveAll_Click { get; set; }
        public ICommand btnRemoveOne_Click { get; set; }

        public ICommand btnEditCategory_Click { get; set; }
        public ICommand btnSaveCategory_Click { get; set; }
        public ICommand btnCancelCategory_Click { get; set; }

        public ICommand btnSort_Click { get; set; }

        public VPNTrustedNetworksVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            this.btnCancel_Click = new RelayCommand(() => { Refresh(); });
            this.btnSave_Click = new RelayCommand(() => { Save(); });

            this.btnRefresh_Click = new RelayCommand(() => { Refresh(); });

            // A null argument clears the whole list; otherwise only that item is removed. Either
            // way the result is saved at once.
            this.btnRemoveOne_Click = new RelayCommand<TrustedNetworkModel>((itemModel) =>
            {
                VPNTrustedNetworksModel m = Model as VPNTrustedNetworksModel;

                if (itemModel == null)
                {
                    m.listTrustedNetworks.Clear();
                }
                else
                {
                    m.listTrustedNetworks.Remove(itemModel);
                }

                Save();
            });

            // Only one row is in edit mode at a time: the chosen item enters it and every other
            // item leaves it.
            this.btnEditCategory_Click = new RelayCommand<TrustedNetworkModel>((itemModel) => {
                itemModel.IsEdit = true;
                VPNTrustedNetworksModel vpnNetworkModel = Model as VPNTrustedNetworksModel;

                foreach(TrustedNetworkModel otherItemModel in vpnNetworkModel.listTrustedNetworks)
                {
                    if (otherItemModel != itemModel)
                    {
                        otherItemModel.IsEdit = false;
                    }
                }
            });

            this.btnSaveCategory_Click = new RelayCommand<TrustedNetworkModel>((itemModel) => {

                // Compares references; when the edit copy is still the committed category, nothing
                // is saved and the row stays in edit mode.
                if (itemModel.NetworkCategory == itemModel.NetworkCategoryForEdit)
                {
                    // No change required
                    return;
                }

                itemModel.NetworkCategory = itemModel.NetworkCategoryForEdit;
                itemModel.IsEdit = false;
                
                Save();
            });

            // Leaves NetworkCategoryForEdit as it is, unlike the item's own cancel command, which
            // restores it from NetworkCategory.
            this.btnCancelCategory_Click = new RelayCommand<TrustedNetworkModel>((itemModel) => { itemModel.IsEdit = false; });

            this.btnSort_Click = new RelayCommand<string>((col) => Sort(col));
        }

        public override void PrepareToShow()
        {
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();

            var trustedNetworks = featuresDataAccess.GetVPNTrustedNetworks(FeatureType.VPNFeature, out var categories);

            // Category keys are cast to int to form CategoryID, and the same list instance is
            // shared by every item model.
            var categoryModels = categories.Select(kv => new NetworkCategoryModel() { CategoryDesc = kv.Value, CategoryID = (int)kv.Key }).ToList();

            var trustedNetworkModels = trustedNetworks.Select((item) => TrustedNetworkModel.From(item, categoryModels)).ToList();

            VPNTrustedNetworksModel m = new VPNTrustedNetworksModel()
            {
                listTrustedNetworks = new ObservableItemCollection<TrustedNetworkModel>(trustedNetworkModels)
            };

            this.Model = m;
        }

        public override void PrepareToSave()
        {
            VPNTrustedNetworksModel model = Model as VPNTrustedNetworksModel;

            foreach (TrustedNetworkModel trustedNetworkModel in model.listTrustedNetworks)
            {
                // Each item needs a non-null NetworkCategory here, since its CategoryID is read
                // and cast back to the item's category type.
                trustedNetworkModel.daItem.networkCategory = (NetworkCategoryType)trustedNetworkModel.NetworkCategory.CategoryID;
            }

            // The list sent follows the current order and contents, so items removed on the page
            // are absent from the stored policy.
            List<TrustedNetworkItem> trustedNetworks = model.listTrustedNetworks.Select((m) => m.daItem).ToList();            

            GenericPacket gPacket = new GenericPacket();

            // The packet is tagged with the VPN type, the trusted-networks subtype and the VPN
            // policies channel, and the serialized list is stored under the same subtype key.
            gPacket.Set(Jalvivik.ObjectModule.Protocol.VPN.Type, Jalvivik.ObjectModule.Protocol.VPN.SubTypeTrustedNetworks, Jalvivik.ObjectModule.Protocol.VPN.VPNPoliciesChannelID);
            gPacket.Store(Jalvivik.ObjectModule.Protocol.VPN.SubTypeTrustedNetworks, NewtonsoftHelper.SerializesObject(trustedNetworks));

            List<string> lsPolicies = new List<string>();
            lsPolicies.Add(gPacket.ToJson());

            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            featuresDataAccess.SetPolicies(FeatureType.VPNFeature, lsPolicies);
        }

        private void Sort(string sortType)
        {
            VPNTrustedNetworksModel model = Model as VPNTrustedNetworksModel;
            if (model.listTrustedNetworks == null)
                return;

            // Example: the first click on Name sorts ascending, a second click on Name sorts
            // descending, and switching to Category starts ascending again.
            if (sortType != _lastSort)
            {
                _ascending = true;
                _lastSort = sortType;
            }
            else
            {
                _ascending = !_ascending;
            }

            // Name is matched through nameof and Category through a literal string; any other
            // column value updates the sort state but leaves the order unchanged.
            if (_lastSort == nameof(TrustedNetworkModel.Name))
            {
                // The reordered list is a new collection assigned to listTrustedNetworks, which
                // raises the list notification and hooks the change handlers onto the new
                // collection.
                DispatchAction(() => {
                    if (_ascending)
                    {
                        model.listTrustedNetworks = new ObservableItemCollection<TrustedNetworkModel>(model.listTrustedNetworks.OrderBy((n)=>n.Name).ToList());
                    }
                    else
                    {
                        model.listTrustedNetworks = new ObservableItemCollection<TrustedNetworkModel>(model.listTrustedNetworks.OrderByDescending((n) => n.Name).ToList());
                    }
                });

            }

            if (_lastSort == "Category")
            {
                DispatchAction(() => {
                    if (_ascending)
                    {
                        // Sorting by category reads NetworkCategory.CategoryID, so every item
                        // needs a category.
                        model.listTrustedNetworks = new ObservableItemCollection<TrustedNetworkModel>(model.listTrustedNetworks.OrderBy((n) => n.NetworkCategory.CategoryID).ToList());
                    }
                    else
                    {
                        model.listTrustedNetworks = new ObservableItemCollection<TrustedNetworkModel>(model.listTrustedNetworks.OrderByDescending((n) => n.NetworkCategory.CategoryID).ToList());
                    }
                });
            }
        }

        public override void InitializePage()
        {
            // A newly initialized page starts with no sort column, so the next sort click on any
            // column is ascending.
            _ascending = true;
            _lastSort = null;
        }
    }    
}
