using System;
using System.ComponentModel;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// Keeps track of the current menu page so the bound radio buttons can reflect it.
    /// </summary>
    public class PagesMenuVM : BaseVM, IDisposable
    {
        private string _SelectedPage;
        /// <summary>
        /// Notifies only on real changes, which also keeps the radio-button notifications below
        /// from being raised twice.
        /// </summary>
        public string SelectedPage { get { return _SelectedPage; } set { if (value != _SelectedPage) { _SelectedPage = value; NotifyPropertyChanged("SelectedPage"); } } }

        public PagesMenuVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            this.PropertyChanged += new PropertyChangedEventHandler(PagesMenuVM_PropertyChanged);
        }
        /// <summary>
        /// Pages Menu UI is controlled by the respective radio Button properties.  
        /// Notify for change on all of these Properties when the SelectedPage changes on the VM
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">PropertyChangedEventArgs</param>
        void PagesMenuVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each radio button's checked state depends on SelectedPage, so every one must be
            // re-notified when it changes. A new menu entry needs its name added here, or its
            // button will not update.
            if (e.PropertyName == "SelectedPage")
            {
                NotifyPropertyChanged("radHome_IsChecked");
                NotifyPropertyChanged("radSecurity_IsChecked");
                NotifyPropertyChanged("radDevices_IsChecked");
                NotifyPropertyChanged("radFamily_IsChecked");
                NotifyPropertyChanged("radPerformance_IsChecked");
                NotifyPropertyChanged("radWeb_IsChecked");
                NotifyPropertyChanged("radBackup_IsChecked");
                NotifyPropertyChanged("radMyAccount_IsChecked");
                NotifyPropertyChanged("radSettings_IsChecked");
                NotifyPropertyChanged("radHelp_IsChecked");
            }
        }

        void IDisposable.Dispose()
        {
        }
    }
}
