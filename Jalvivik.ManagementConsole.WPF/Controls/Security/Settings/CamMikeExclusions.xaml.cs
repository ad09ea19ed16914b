/*
 * Code-behind for an exclusion list that takes applications from dropped files or from an add
 * menu. Dropped file paths go to the CamMikeExclusionsVM data context, along with a callback that
 * runs its updates on the UI thread. Any failure is reported back to that view model as text.
 * During a drag the empty-state grid is forced visible over the item list. On leave or drop, both
 * grids go back to what their bindings say.
 */
using Jalvivik.ManagementConsole.VM.Security;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.WPF.Controls.Security.Settings
{
    /// <summary>
    /// Interaction logic for CamMikeExclusions.xaml
    /// </summary>
    public partial class CamMikeExclusions : UserControl
    {
        public CamMikeExclusions()
        {
            InitializeComponent();
            this.Loaded += CamMikeExclusions_Loaded;
        }

        private void CamMikeExclusions_Loaded(object sender, RoutedEventArgs e)
        {
            // Captions are set at load time from the resource manager, keyed by string IDs.
            btnAddApp.Content = Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MC_BTN_PRIVACY_ADD_APPS");
            btnAddFromStore.Content = Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MC_MENUITEM_PRIVACY_FROM_STORE");
            btnAddFromDesktop.Content = Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MC_MENUITEM_PRIVACY_FROM_DESKTOP");
            btnWarningOK.Content = Jalvivik.ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MSG_BUTTON_OK");
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnAddApp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the popup menu that offers the store and desktop sources.
            this.menuAddApp.IsOpen = true;
        }

        private void CloseAddAppMenu(object sender, RoutedEventArgs e)
        {
            // Unchecks the toggle so the add button no longer looks pressed.
            btnAddApp.IsChecked = false;
        }

        private void listExclusion_Drop(object sender, DragEventArgs e)
        {
            CamMikeExclusionsVM vm = this.DataContext as CamMikeExclusionsVM;
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] items = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (items != null && items.Count() > 0)
                    {
                        // Updates handed back by the view model run through Dispatcher.Invoke,
                        // which blocks until the action has finished on the UI thread. This lets
                        // the view model do its work off that thread.
                        vm.AddFromDrop(items, updateAction =>
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(delegate
                            {
                                updateAction();
                            }));
                        });
                    }
                    else
                    {
                        // An empty drop raises no exception, but it is still reported as a failure
                        // with a fixed message.
                        vm.AddFromDropFailed("GetData return null or empty");
                    }
                }
                else
                {
                    vm.AddFromDropFailed("GetDataPresent return null");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of the drop data, is reported as text
                // instead of escaping the drop handler.
                vm.AddFromDropFailed(ex.ToString());
            }
        }

        private void Grid_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
            // The preview and bubbling events share one args object, so marking it handled here
            // stops ordinary DragOver handlers on the same route, such as one that sets None.
            e.Handled = true;
        }

        private void MainGrid_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // SetCurrentValue changes the shown value without removing the Visibility bindings, so
            // DragLeave and Drop can restore them with UpdateTarget.
            gridNoItems.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
            gridItems.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        }

        private void MainGrid_PreviewDragLeave(object sender, DragEventArgs e)
        {
            
            // Re-reads the bound values, undoing the forced visibility from drag enter.
            gridNoItems.GetBindingExpression(UIElement.VisibilityProperty).UpdateTarget();
            gridItems.GetBindingExpression(UIElement.VisibilityProperty).UpdateTarget();
        }

        private void MainGrid_Drop(object sender, DragEventArgs e)
        {
            gridNoItems.GetBindingExpression(UIElement.VisibilityProperty).UpdateTarget();
            gridItems.GetBindingExpression(UIElement.VisibilityProperty).UpdateTarget();
        }

        private void MainGrid_DragOver(object sender, DragEventArgs e)
        {
            // Refuses any drop that reaches this handler, which shows the no-drop cursor.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }
}
