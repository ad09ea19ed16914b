/*
 * Tracks which view model in a list is selected by listening to each view's IsSelected change
 * rather than storing the choice directly. Setting SelectedView only flips IsSelected;
 * View_PropertyChanged then records the new selection and deselects the rest, and it clears
 * SelectedView when the selected view is deselected. All changes run under
 * _changeSelectedViewLock, which the same thread re-enters during the nested handler calls.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// The view-model twin of ViewSelector (which selects among BaseView): keeps at most one view
    /// model of Views selected; SelectedView mirrors the one whose IsSelected is true. Given a
    /// parent selector, the views join the parent's list, so a menu and its page share one selection.
    /// </summary>
    public class ViewSelectorVM : NotifyPropertyChangedImp
    {
        private readonly object _changeSelectedViewLock = new object();
        private BaseVM _parentVM;
        private BaseVM _selectedView;
        private ObservableCollection<BaseVM> _views;

        public BaseVM ParentVM
        {
            get => _parentVM;
            set => SetValue(ref _parentVM, value);
        }

        public ObservableCollection<BaseVM> Views
        {
            get => _views;
            set => SetValue(ref _views, value);
        }

        public BaseVM SelectedView
        {
            get => _selectedView;
            set
            {
                if (value == _selectedView)
                {
                    return;
                }
                lock (_changeSelectedViewLock)
                {
                    if (value != null)
                    {
                        // Selecting raises IsSelected; _selectedView follows in View_PropertyChanged.
                        value.IsSelected = true;
                        return;
                    }
                    // Setting null deselects every view; the handler then clears _selectedView
                    // when the selected one turns false.
                    foreach (var view in _views)
                    {
                        view.IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// When data is given, the views are added to data.Views and hooked to data's handler, not
        /// to this one, so data tracks the selection; a view already in data.Views is neither added
        /// nor hooked again.
        /// </summary>
        public ViewSelectorVM(BaseVM parentVM, ViewSelectorVM data, params BaseVM[] views)
        {
            ParentVM = parentVM;
            // A null views array gives an empty list.
            Views = new ObservableCollection<BaseVM>(views ?? new BaseVM[0]);
            foreach (var view in Views)
            {
                if (data != null)
                {
                    lock (data._changeSelectedViewLock)
                    {
                        if (data.Views.Any(v => v == view) == false)
                        {
                            data.Views.Add(view);
                            view.PropertyChanged += data.View_PropertyChanged;
                        }
                    }
                }
                else
                {
                    view.PropertyChanged += View_PropertyChanged;
                }
            }
        }

        private void View_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(BaseVM.IsSelected))
            {
                return;
            }

            var changedView = (BaseVM)sender;
            lock (_changeSelectedViewLock)
            {
                if (changedView.IsSelected)
                {
                    if (_selectedView != changedView)
                    {
                        Logger.Instance.Trace("ViewSelectorVM - Different view selected: " + changedView.GetType().Name);
                        _selectedView = changedView;
                        NotifyPropertyChanged(nameof(SelectedView));
                    }
                    // Deselecting works on a snapshot, and each change re-enters this handler,
                    // which finds the view neither selected nor _selectedView. Example: A is
                    // selected and B is set true, so _selectedView becomes B; then A is set false
                    // and nothing else changes.
                    foreach (var view in _views.ToList())
                    {
                        if (view != changedView)
                        {
                            view.IsSelected = false;
                        }
                    }
                }
                else if (_selectedView == changedView)
                {
                    _selectedView = null;
                    NotifyPropertyChanged(nameof(SelectedView));
                }
            }
        }
    }
}
