/*
 * Composes the scam protection section from three child pages: overview, mobile and reports. Two
 * view selectors are built over the same pages in the same order. TopMenu receives ViewSelector
 * when it is created, and IsSelected checks ViewSelector to decide whether a page has been chosen
 * yet.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using System;

namespace Jalvivik.ManagementConsole.VM.ScamProtection
{
    public class ScamProtectionPageVM : BaseVM, IDisposable
    {
        private ViewSelectorVM _viewSelector;
        public ViewSelectorVM ViewSelector
        {
            get => _viewSelector;
            set
            {
                if (value != _viewSelector)
                {
                    _viewSelector = value;
                    NotifyPropertyChanged(nameof(ViewSelector));
                }
            }
        }

        private ViewSelectorVM _TopMenu;
        public ViewSelectorVM TopMenu
        {
            get => _TopMenu;
            set
            {
                if (value != _TopMenu)
                {
                    _TopMenu = value;
                    NotifyPropertyChanged(nameof(TopMenu));
                }
            }
        }

        public ScamProtectionOverviewVM vmOverview { get; set; }

        public ScamProtectionMobileVM vmMobile { get; set; }

        public ScamProtectionReportsVM vmReports { get; set; }

        public ScamProtectionPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            vmOverview = new ScamProtectionOverviewVM(this);
            vmReports = new ScamProtectionReportsVM(this);
            vmMobile = new ScamProtectionMobileVM(this);

            ViewSelector = new ViewSelectorVM(this, null, new BaseVM[] { vmOverview, vmMobile, vmReports });
            // Unlike ViewSelector, which gets null as its second argument, TopMenu is given
            // ViewSelector.
            TopMenu = new ViewSelectorVM(this, ViewSelector, new BaseVM[] { vmOverview, vmMobile, vmReports });
        }


        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                // When the section is selected and no page has been chosen yet, the overview page
                // is shown and base.IsSelected is not set. Later selections and any deselection go
                // to the base.
                if (value == true && ViewSelector.SelectedView == null)
                {
                    vmOverview.Show(true);
                }
                else
                {
                    base.IsSelected = value;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
