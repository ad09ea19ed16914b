/*
 * Tracks which view in a set is selected, so that selecting one view clears the IsSelected flag on
 * the others. Selection flows through the views themselves. SelectedView sets a view's IsSelected
 * flag, and View_PropertyChanged reacts to IsSelected changes by recording the new selection,
 * raising a SelectedView change and clearing the other views' flags. When built with a parent
 * selector, the views join the parent's collection and report to the parent's handler, so the
 * parent arbitrates selection across them. A shared lock object guards these updates, and because
 * C# locks are reentrant the handler can run nested inside the setter on the same thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM
{
    public class ViewSelector : INotifyPropertyChanged
    {
        /// <summary>
        /// Taken by the setter, the handler and child selectors adding views; a child locks its
        /// parent's instance, so one lock covers a parent and every view hooked to it.
        /// </summary>
        private readonly object Change_selectedView_lock = new object();

        public BaseView ParentView
        {
            get => _parentView;
            set
            {
                if (value != _parentView)
                {
                    _parentView = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<BaseView> Views
        {
            get => _views;
            set
            {
                if (value != _views)
                {
                    _views = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public BaseView SelectedView
        {
            get => _selectedView;
            set
            {
                if (value != _selectedView)
                {
                    lock (Change_selectedView_lock)
                    {
                        // A non-null value is not stored here; _selectedView is set only in
                        // View_PropertyChanged, once the view's IsSelected change reaches the
                        // selector it is hooked to.
                        if (value != null)
                        {
                            // Runs a full collection, waits for pending finalizers, then collects
                            // again before each non-null selection.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                            Logger.Instance.Trace($"ViewSelector.SelectedView - New SelectedView View. Showing the view. Parent={ParentView?.ToString() ?? "null"}. Old={_selectedView?.ToString() ?? "null"}. New={value?.ToString() ?? "null"}");
                            value.IsSelected = true;
                            return;
                        }

                        // Clearing every flag lets the handler null _selectedView when the
                        // previously selected view reports false; views that were already false
                        // are ignored there.
                        if (value == null)
                        {
                            Logger.Instance.Trace(
                                $"ViewSelector.SelectedView - New SelectedView View - NULL. Hiding all views ");
                            foreach (var view in _views)
                            {
                                view.IsSelected = false;
                            }
                        }
                    }

                }
            }
        }

        private BaseView _parentView;
        private BaseView _selectedView;
        private ObservableCollection<BaseView> _views;

        public ViewSelector(BaseView parentView, ViewSelector parentSelector, params BaseView[] views)
        {
            ParentView = parentView;
            // Views is a new collection copied from the array; HookUpViews may also add the same
            // views to the parent's collection.
            Views = new ObservableCollection<BaseView>(views);

            HookUpViews(parentSelector, views);
        }

        private void HookUpViews(ViewSelector parentSelector, BaseView[] views)
        {
            foreach (var view in views)
            {
                // With a parent, each view subscribes to the parent's handler instead of this one,
                // and only if the parent does not already hold it, so a view shared by several
                // children is hooked once.
                if (parentSelector != null)
                {
                    lock (parentSelector.Change_selectedView_lock)
                    {
                        if (parentSelector.Views.Any(v => v == view) == false)
                        {
                            parentSelector.Views.Add(view);
                            view.PropertyChanged += parentSelector.View_PropertyChanged;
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
            if (e.PropertyName != nameof(BaseView.IsSelected))
                return;

            var changedView = (BaseView)sender;
            lock (Change_selectedView_lock)
            {
                if (changedView.IsSelected)
                {
                    if (_selectedView != changedView)
                    {
                        Logger.Instance.Trace("ViewSelector - Different view selected: " +
                                                    $"{(ParentView == null ? "[N/A]" : ParentView.GetType().Name.ToString())}.{changedView.GetType().Name}" +
                                                    $"(Old = {(ParentView == null ? "[N/A]" : ParentView.GetType().Name)}.{(_selectedView == null ? "[N/A]" : _selectedView.GetType().Name + ")")}"
                        );
                        // Example: with A selected, B.IsSelected becoming true stores B and
                        // notifies; the loop then sets A false, which re-enters this handler on
                        // the else branch and changes nothing, since A is no longer _selectedView.
                        _selectedView = changedView; // Change without notifying other views
                        NotifyPropertyChanged(nameof(SelectedView));
                    }

                    foreach (var view in _views)
                    {
                        if (view != changedView)
                        {
                            view.IsSelected = false;
                        }
                    }
                }
                else
                {
                    // Only hiding the recorded selection clears it; views switched off by the loop
                    // above are not the selection and fall through untouched.
                    if (_selectedView == changedView)
                    {
                        Logger.Instance.Trace(
                            $"ViewSelector - Selected view is hidden - No selected views.({(ParentView?.GetType().Name.ToString() ?? "[N/A]")}.{changedView.GetType().Name})");
                        _selectedView = null; // Change without notifying other views
                        NotifyPropertyChanged(nameof(SelectedView));
                    }
                }
            }
        }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters call this without
        /// arguments.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
