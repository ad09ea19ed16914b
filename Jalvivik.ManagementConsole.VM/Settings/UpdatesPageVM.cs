/*
 * A settings page that holds two child panels, update history and update now, and switches between
 * them through a ViewSelectorVM. The constructor creates both children with this page as parent,
 * gives them to the selector, and listens for changes to its SelectedView. Each change recomputes
 * the two visibility flags, so only the selected panel's flag is true, and both are false if
 * neither panel is selected. Selecting the page while no view has been chosen shows the history
 * panel as the default.
 */
using System.ComponentModel;
using Jalvivik.ManagementConsole.VM.Helpers;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;

namespace Jalvivik.ManagementConsole.VM.Settings
{
    public class UpdatesPageVM : BaseVM
    {
        public UpdatesPageVM(BaseVM parent) : base(parent, Jalvivik.ManagementConsole.VM.ViewMode.View)
        {//CTOR

            //Create the two UserControl module
            this.vmUpdateHistoryPanel = new UpdateHistoryVM(this);
            // Both panels must exist before the selector is built, because they are passed into
            // its view array.
            this.vmUpdateNowPanel = new UpdateNowVM(this);

            _viewSelector = new ViewSelectorVM(this, null, new Jalvivik.ManagementConsole.VM.BaseVM[] { this.vmUpdateHistoryPanel, this.vmUpdateNowPanel });
            // The visibility flags stay false until the selector first reports a SelectedView
            // change.
            _viewSelector.PropertyChanged += _viewSelector_PropertyChanged;
        }

        private UpdateHistoryVM _vmUpdateHistoryPanel;
        public UpdateHistoryVM vmUpdateHistoryPanel
        {
            get
            {
                return _vmUpdateHistoryPanel;
            }
            set
            {
                if (value != _vmUpdateHistoryPanel)
                {
                    _vmUpdateHistoryPanel = value;
                    NotifyPropertyChanged("vmUpdateHistoryPanel");
                }
            }
        }

        private UpdateNowVM _vmUpdateNowPanel;
        public UpdateNowVM vmUpdateNowPanel
        {
            get
            {
                return _vmUpdateNowPanel;
            }
            set
            {
                if (value != _vmUpdateNowPanel)
                {
                    _vmUpdateNowPanel = value;
                    NotifyPropertyChanged("vmUpdateNowPanel");
                }
            }
        }

        private bool _panelUpdateHistory_Visible = false;
        public bool panelUpdateHistory_Visible
        {
            get
            {
                return _panelUpdateHistory_Visible;
            }
            set
            {
                if (value != _panelUpdateHistory_Visible)
                {
                    _panelUpdateHistory_Visible = value;
                    NotifyPropertyChanged("panelUpdateHistory_Visible");
                }
            }
        }


        private bool _panelUpdateNow_Visible = false;
        public bool panelUpdateNow_Visible
        {
            get
            {
                return _panelUpdateNow_Visible;
            }
            set
            {
                if (value != _panelUpdateNow_Visible)
                {
                    _panelUpdateNow_Visible = value;
                    NotifyPropertyChanged("panelUpdateNow_Visible");
                }
            }
        }

        private readonly ViewSelectorVM _viewSelector;

        public override bool IsSelected
        {
            get
            {
                return base.IsSelected;
            }
            set
            {
                // In this branch base.IsSelected is not assigned here, and the history panel is
                // shown instead. A deselect (false) always goes to the base setter.
                if (value && (_viewSelector.SelectedView == null))
                    vmUpdateHistoryPanel.Show(true);
                else
                    base.IsSelected = value;
            }
        }

        private void _viewSelector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other selector property are ignored.
            if (e.PropertyName == "SelectedView")
            {
                // These are reference comparisons against the two panels. For example, if
                // UpdateNow is selected, the history flag becomes false and the update-now flag
                // becomes true.
                panelUpdateHistory_Visible = (_viewSelector.SelectedView == vmUpdateHistoryPanel);
                panelUpdateNow_Visible = (_viewSelector.SelectedView == vmUpdateNowPanel);
            }
        }


    }
}
