/*
 * Builds a grid of home-page tiles from a menu list held either by a HomePageVM or by its
 * HomePageView, and redraws it whenever that source raises PropertyChanged for "Menu". Setting the
 * DataContext picks the source, subscribes to it and draws once. Later changes go through the
 * Dispatcher before DrawButtons runs. DrawButtons lays tiles out in one row, or in two rows filled
 * column by column, and wraps each HomePageButton in a Border. Every tile shares the five commands
 * built in the constructor, which forward clicks to the matching HomePageVM method.
 */
using Jalvivik.ManagementConsole.VM;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ManagementConsole.WPF.Controls.Home;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.ManagementConsole.WPF.CDLP.Controls.Home
{
    /// <summary>
    /// Interaction logic for HomePageMenu.xaml
    /// </summary>
    public partial class HomePageMenu : UserControl
    {
        #region Commands
        /// <summary>
        /// Exposed as properties so each generated HomePageButton can bind to them; they are set
        /// once in the constructor and the same instances go to every tile.
        /// </summary>
        public System.Windows.Input.ICommand btnNavigate_Click { get; set; }
        public System.Windows.Input.ICommand btnMarkForEdit_Click { get; set; }
        public System.Windows.Input.ICommand btnEdit_Click { get; set; }
        public System.Windows.Input.ICommand btnDelete_Click { get; set; }
        public System.Windows.Input.ICommand btnCancel_Click { get; set; }

        #endregion

        List<object> currentMenu;

        public HomePageMenu()
        {
            InitializeComponent();
            DataContextChanged += HomePage_Dynamic_DataContextChanged;

            btnNavigate_Click = new RelayCommand<object>(HomePageButtonClicked);
            btnMarkForEdit_Click = new RelayCommand<object>(HomePageMarkForEditClicked);
            btnEdit_Click = new RelayCommand<object>(HomePageEditClicked);
            btnDelete_Click = new RelayCommand<object>(HomePageDeleteClicked);
            btnCancel_Click = new RelayCommand<object>(HomePageCancelClicked);
        }
        /// <summary>
        /// Passes the raw parameter on without a type check and relies on the DataContext being a
        /// HomePageVM when the command fires.
        /// </summary>
        private void HomePageButtonClicked(object param)
        {
            (DataContext as HomePageVM).HomePageButton_Click(param);
        }

        private void HomePageMarkForEditClicked(object param)
        {
            // Parameters that are not a QuickActionButtonVM are ignored; the edit, delete and
            // cancel handlers below use the same guard.
            QuickActionButtonVM button = param as QuickActionButtonVM;
            if (button != null)
            {
                (DataContext as HomePageVM).QuickAction_MarkForEdit(button);
            }
        }

        private void HomePageEditClicked(object param)
        {
            QuickActionButtonVM button = param as QuickActionButtonVM;
            if (button != null)
            {
                (DataContext as HomePageVM).QuickAction_Edit(button);
            }
        }

        private void HomePageDeleteClicked(object param)
        {
            QuickActionButtonVM button = param as QuickActionButtonVM;
            if (button != null)
            {
                (DataContext as HomePageVM).QuickAction_Delete(button);
            }
        }

        private void HomePageCancelClicked(object param)
        {
            QuickActionButtonVM button = param as QuickActionButtonVM;
            if (button != null)
            {
                (DataContext as HomePageVM).QuickAction_Cancel(button);
            }
        }
        private void HomePage_Dynamic_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext, including null, returns early and leaves the existing buttons
            // and subscriptions untouched.
            HomePageVM homepagevm = e.NewValue as HomePageVM;
            if (homepagevm == null)
                return;
            //When a view is present, we bind to view
            if (homepagevm.View != null)
                ((NotifyPropertyChangedImp)homepagevm.View).PropertyChanged += View_PropertyChanged;
            else //Menu given to viewmodel
                homepagevm.PropertyChanged += Vm_PropertyChanged;

            // Draws from the same source that was just subscribed to, so the first layout and
            // later redraws read the same Menu.
            DrawButtons(homepagevm.View != null ? (homepagevm.View as HomePageView).Menu : homepagevm.Menu);
        }
        private void View_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Dispatcher.Invoke runs the redraw synchronously on the control's own thread, so a
            // PropertyChanged raised elsewhere still updates the grid on the thread that owns it.
            if(e.PropertyName == "Menu")
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Threading.ThreadStart(() =>
                        {
                            // The DataContext is read again when the delegate runs rather than
                            // taken from the sender, so a context that is no longer a HomePageVM
                            // skips the redraw.
                            HomePageVM vm = this.DataContext as HomePageVM;
                            if (vm == null)
                                return;
                            DrawButtons((vm.View as HomePageView).Menu);
                        })); 
            }
        }

        /// <summary>
        /// Counterpart of View_PropertyChanged for the case where the view model itself holds the
        /// menu; it redraws from vm.Menu.
        /// </summary>
        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Menu")
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Threading.ThreadStart(() =>
                        {
                            HomePageVM vm = this.DataContext as HomePageVM;
                            if (vm == null)
                                return;
                            DrawButtons(vm.Menu);
                        }));
            }
        }

        private void DrawButtons(List<object> views)
        {
            currentMenu = views;
            //clear
            gridButtons.Children.Clear();
            // Rows and columns are rebuilt from scratch on every call, so a shorter menu leaves no
            // empty definitions behind.
            gridButtons.ColumnDefinitions.Clear();
            gridButtons.RowDefinitions.Clear();

            #region calculate row and column
            //how many tiles
            int tilesCount = views.Count();
            // With one or two tiles, everything sits in a single row with one column per tile.
            int columnCount = tilesCount;
            int rowCount = 1;
            //create row
            gridButtons.RowDefinitions.Add(new RowDefinition());
            //expand to 2 rows
            if (tilesCount > 2)
            {
                rowCount = 2;
                gridButtons.RowDefinitions.Add(new RowDefinition());
                // Rounding up gives the odd tile its own column, e.g. 5 tiles give (5+1)/2 = 3
                // columns.
                columnCount = (tilesCount+1) / 2;
            }
            //create column
            for (int i = 0; i < columnCount; i++)
            {
                gridButtons.ColumnDefinitions.Add(new ColumnDefinition());
            }
            #endregion
            
            // This is true for an even count, so the branch below that is marked for odd counts
            // runs when it is false.
            bool isOddNumTilesCount = views.Count() % 2 == 0;


            for (int i = 0; i < tilesCount; i++)
            {
                var x = i;
                var y = 1;
                var s = 1; //rowspan
                if (rowCount > 1)
                {
                    // Even count fills the grid column by column, e.g. 4 tiles go to (column,row)
                    // (0,0), (0,1), (1,0), (1,1).
                    x = i / rowCount;
                    y = i % rowCount;
                    // odd num of tiles, so the first tile spans both rows
                    if (!isOddNumTilesCount)
                    {
                        // Shifting i by one gives tile 0 column 0 alone with a row span of 2; with
                        // 5 tiles the rest land at (1,0), (1,1), (2,0), (2,1).
                        x = (i + 1) / rowCount;
                        y = (i == 0) ? 0 : (i + rowCount-1) % rowCount;
                        s = (i == 0) ? 2 : 1;
                    }
                    
                }
                HomePageButton btn = new HomePageButton();
                btn.SetValue(HomePageButton.ViewProperty, views[i]);
                // An odd count is rounded up to the next even number, e.g. 5 becomes 6, the number
                // of cells in the two-row grid.
                btn.SetValue(HomePageButton.TilesCountProperty, tilesCount + tilesCount%2);
                btn.SetValue(Grid.ColumnProperty, x);
                btn.SetValue(Grid.RowProperty, y);
                btn.SetValue(Grid.RowSpanProperty, s);
                btn.SetValue(HomePageButton.CommandProperty, btnNavigate_Click);
                btn.SetValue(HomePageButton.MarkForEditProperty, btnMarkForEdit_Click);
                btn.SetValue(HomePageButton.EditProperty, btnEdit_Click);
                btn.SetValue(HomePageButton.DeleteProperty, btnDelete_Click);
                btn.SetValue(HomePageButton.CancelProperty, btnCancel_Click); 


                // FindResource searches the element tree and the application resources and throws
                // if the key is not found.
                double margin = (double)FindResource("PageMarginHalf");
                
                //add spacer
                Border spacer = new Border();
                // Only columns after the first get the separator style, so column 0 keeps a plain
                // Border.
                if (x > 0)
                {
                    spacer.Style = (Style)FindResource("HomePageMenuSeperator");
                }
                // Grid placement is set on the Border rather than the button because the Border is
                // the direct child of gridButtons.
                spacer.SetValue(Grid.ColumnProperty, x);
                spacer.SetValue(Grid.RowProperty, y);
                spacer.SetValue(Grid.RowSpanProperty, s);
                spacer.Margin = new Thickness(0, 0, 0, 0);
                // Only the button gets vertical spacing, half the page margin above and below.
                btn.Margin = new Thickness(0, margin, 0, margin);
                spacer.Child = btn;
                gridButtons.Children.Add(spacer);
            }
        }
    }
}
