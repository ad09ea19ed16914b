/*
 * Shows two lists of arbitrary objects as a side menu that shares one selection between them.
 * Assigning TopMenuItems or BottomMenuItems wraps each object in a MenuItem and stores the
 * wrappers in the internal TopMenuItemsImp or BottomMenuItemsImp collection. SelectedItem decides
 * which wrapper is selected: when it changes, every wrapper in both lists is re-marked by
 * comparing its Item by reference. When no ShowLandingPage command is set, a wrapper that marks
 * itself selected is routed back through SelectedItem. ShowLandingPage is read only while wrappers
 * are built, so setting it after the lists leaves existing wrappers unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_SideMenu : Control
    {
        /// <summary>
        /// SelectedItem binds two-way by default, so a binding without an explicit Mode writes the
        /// menu's selection back to its source. Its callback runs only when the value actually
        /// changes.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(TD_SideMenu), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedItem_ValueChanged));
        /// <summary>
        /// Only replacing the whole collection runs the callback; adding to or removing from a
        /// collection that is already assigned does not rebuild the wrappers.
        /// </summary>
        public static readonly DependencyProperty TopMenuItemsProperty = DependencyProperty.Register("TopMenuItems", typeof(IEnumerable), typeof(TD_SideMenu), new PropertyMetadata(TopMenuItems_ValueChanged));
        public static readonly DependencyProperty BottomMenuItemsProperty = DependencyProperty.Register("BottomMenuItems", typeof(IEnumerable), typeof(TD_SideMenu), new PropertyMetadata(BottomMenuItems_ValueChanged));
        /// <summary>
        /// These hold the wrapper lists built from the public item properties. Each reassignment
        /// replaces them as a whole, and a null source sets them to null.
        /// </summary>
        internal static readonly DependencyProperty TopMenuItemsImpProperty = DependencyProperty.Register("TopMenuItemsImp", typeof(ObservableCollection<MenuItem>), typeof(TD_SideMenu));
        internal static readonly DependencyProperty BottomMenuItemsImpProperty = DependencyProperty.Register("BottomMenuItemsImp", typeof(ObservableCollection<MenuItem>), typeof(TD_SideMenu));
        public static readonly DependencyProperty ToolTipResourcesProperty = DependencyProperty.Register("ToolTipResources", typeof(ResourceDictionary), typeof(TD_SideMenu));
        /// <summary>
        /// ShowSeparator is computed from the top list's item count. It keeps its default of false
        /// until top items are assigned.
        /// </summary>
        public static readonly DependencyProperty ShowSeparatorProperty = DependencyProperty.Register("ShowSeparator", typeof(bool), typeof(TD_SideMenu));
        public static readonly DependencyProperty ShowLandingPageProperty = DependencyProperty.Register("ShowLandingPage", typeof(System.Windows.Input.ICommand), typeof(TD_SideMenu), new System.Windows.UIPropertyMetadata(null));
        /// <summary>
        /// Null by default. A non-null value is copied into each new wrapper and stops the
        /// wrapper-to-SelectedItem routing for lists assigned after it is set.
        /// </summary>
        public System.Windows.Input.ICommand ShowLandingPage
        {
            get { return (System.Windows.Input.ICommand)GetValue(ShowLandingPageProperty); }
            set { SetValue(ShowLandingPageProperty, value); }
        }
        private static void TopMenuItems_ValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TD_SideMenu control = obj as TD_SideMenu;
            // A null source clears the wrappers and returns before the separator update, so
            // ShowSeparator keeps its previous value.
            if (e.NewValue == null)
            {
                control.TopMenuItemsImp = null;
                return;
            }
            // Every reassignment builds a fresh wrapper set; each wrapper's IsSelected is taken
            // from the current SelectedItem by reference, so an existing selection is shown at once.
            control.TopMenuItemsImp = new ObservableCollection<MenuItem>((e.NewValue as IEnumerable).Cast<object>().Select((o) =>
            {
                var menuItem = new MenuItem();
                menuItem.Item = o;
                menuItem.IsSelected = o == control.SelectedItem;
                menuItem.ShowLandingPage = control.ShowLandingPage;
                return menuItem;
            }));

            // The handler is attached only when no ShowLandingPage command exists, so with a
            // command, selecting a wrapper does not change SelectedItem.
            if (control.ShowLandingPage == null)
                foreach (MenuItem item in control.TopMenuItemsImp)
                {
                    item.PropertyChanged += (sender, eH) =>
                    {
                        // A wrapper that turns selected while it is not yet the SelectedItem is
                        // reset to false, and SelectedItem is set instead.
                        // SelectedItem_ValueChanged then marks this wrapper true and clears all
                        // the others in both lists. When that callback sets IsSelected to true,
                        // SelectedItem already equals Item, so the handler does nothing and the
                        // loop ends.
                        if (eH.PropertyName == "IsSelected" && (sender as MenuItem).IsSelected && control.SelectedItem != (sender as MenuItem).Item)
                        {
                            (sender as MenuItem).IsSelected = false;
                            control.SelectedItem = (sender as MenuItem).Item;
                        }
                    };
                }

            // Example: 8 top items give true and 7 give false. The bottom list's count is never
            // considered.
            control.ShowSeparator = control.TopMenuItemsImp.Count > 7;
        }

        /// <summary>
        /// Wraps the bottom list the same way as the top list, but leaves ShowSeparator untouched.
        /// </summary>
        private static void BottomMenuItems_ValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TD_SideMenu control = obj as TD_SideMenu;
            if (e.NewValue == null)
            {
                control.BottomMenuItemsImp = null;
                return;
            }
            control.BottomMenuItemsImp = new ObservableCollection<MenuItem>((e.NewValue as IEnumerable).Cast<object>().Select((o) =>
            {
                var menuItem = new MenuItem();
                menuItem.Item = o;
                menuItem.IsSelected = o == control.SelectedItem;
                menuItem.ShowLandingPage = control.ShowLandingPage;
                return menuItem;
            }));

            if (control.ShowLandingPage == null)
                foreach (MenuItem item in control.BottomMenuItemsImp)
                {
                    item.PropertyChanged += (sender, eH) =>
                    {
                        if (eH.PropertyName == "IsSelected" && (sender as MenuItem).IsSelected && control.SelectedItem != (sender as MenuItem).Item)
                        {
                            (sender as MenuItem).IsSelected = false;
                            control.SelectedItem = (sender as MenuItem).Item;
                        }
                    };
                }
        }

        private static void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Uses reference equality, so an object that is equal to an item but is a different
        /// instance selects nothing. A SelectedItem found in neither list clears every wrapper. A
        /// null SelectedItem selects any wrapper whose Item is null.
        /// </summary>
        private static void SelectedItem_ValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TD_SideMenu MenuControl = obj as TD_SideMenu;
            // Either wrapper list may be null, either because it was never assigned or because its
            // source was set to null.
            if (MenuControl.TopMenuItemsImp != null)
            {
                foreach (var entity in MenuControl.TopMenuItemsImp)
                {
                    if (entity.Item == MenuControl.SelectedItem)
                    {
                        entity.IsSelected = true;
                    }
                    else
                    {
                        entity.IsSelected = false;
                    }
                }
            }

            if (MenuControl.BottomMenuItemsImp != null)
            {
                foreach (var entity in MenuControl.BottomMenuItemsImp)
                {
                    if (entity.Item == MenuControl.SelectedItem)
                    {
                        entity.IsSelected = true;
                    }
                    else
                    {
                        entity.IsSelected = false;
                    }
                }
            }
        }

        public object SelectedItem
        {
            get { return (object)GetValue(SelectedItemProperty); }
            set
            {
                 SetValue(SelectedItemProperty, value);
            }
        }

        public IEnumerable TopMenuItems
        {
            get { return (IEnumerable)GetValue(TopMenuItemsProperty); }
            set { SetValue(TopMenuItemsProperty, value); }
        }

        public IEnumerable BottomMenuItems
        {
            get { return (IEnumerable)GetValue(BottomMenuItemsProperty); }
            set { SetValue(BottomMenuItemsProperty, value); }
        }
        internal ObservableCollection<MenuItem> TopMenuItemsImp
        {
            get { return (ObservableCollection<MenuItem>)GetValue(TopMenuItemsImpProperty); }
            set { SetValue(TopMenuItemsImpProperty, value); }
        }
        internal ObservableCollection<MenuItem> BottomMenuItemsImp
        {
            get { return (ObservableCollection<MenuItem>)GetValue(BottomMenuItemsImpProperty); }
            set { SetValue(BottomMenuItemsImpProperty, value); }
        }
        public ResourceDictionary ToolTipResources
        {
            get { return (ResourceDictionary)GetValue(ToolTipResourcesProperty); }
            set { SetValue(ToolTipResourcesProperty, value); }
        }
        public bool ShowSeparator
        {
            get { return (bool) GetValue(ShowSeparatorProperty); }
            set { SetValue(ShowSeparatorProperty, value); }
        }

        /// <summary>
        /// Makes WPF look up this control's default style by the TD_SideMenu type in the theme
        /// resources instead of using the Control default.
        /// </summary>
        static TD_SideMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_SideMenu), new FrameworkPropertyMetadata(typeof(TD_SideMenu)));
        }
    }
}
