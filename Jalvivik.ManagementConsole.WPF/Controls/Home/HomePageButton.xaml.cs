/*
 * Defines a user control whose code-behind only declares bindable dependency properties: a view
 * object, an integer count and five command slots (Command, MarkForEdit, Edit, Delete, Cancel).
 * None of them has a change callback, so setting a value just stores it in the WPF property system
 * for bindings to read. The constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.WPF.Controls.Home
{
    /// <summary>
    /// Interaction logic for HomePageButton.xaml
    /// </summary>
    public partial class HomePageButton : UserControl
    {

        #region dependency properites

        /// <summary>
        /// Typed as object so any content or view model can be assigned; it is registered without
        /// metadata, so it defaults to null.
        /// </summary>
        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register(nameof(View), typeof(object), typeof(HomePageButton));

        public object View { get { return GetValue(ViewProperty); } set { SetValue(ViewProperty, value); } }

        /// <summary>
        /// Registered without metadata, so an unset count reads as 0, the default of int; no range
        /// is enforced, and negative values are stored as given.
        /// </summary>
        public static readonly DependencyProperty TilesCountProperty = DependencyProperty.Register(
            nameof(TilesCount), typeof(int), typeof(HomePageButton));

        public int TilesCount { get { return (int)GetValue(TilesCountProperty); } set { SetValue(TilesCountProperty, value); } }


        /// <summary>
        /// This and each command property below use the same pattern with a null default, so any
        /// command a host does not bind stays null.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(HomePageButton), new UIPropertyMetadata(null));


        public ICommand Command { get { return (ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }


        public static readonly DependencyProperty MarkForEditProperty =
            DependencyProperty.Register(nameof(MarkForEdit), typeof(ICommand), typeof(HomePageButton), new UIPropertyMetadata(null));


        public ICommand MarkForEdit { get { return (ICommand)GetValue(MarkForEditProperty); } set { SetValue(MarkForEditProperty, value); } }


        public static readonly DependencyProperty EditProperty =
            DependencyProperty.Register(nameof(Edit), typeof(ICommand), typeof(HomePageButton), new UIPropertyMetadata(null));


        public ICommand Edit { get { return (ICommand)GetValue(EditProperty); } set { SetValue(EditProperty, value); } }


        public static readonly DependencyProperty DeleteProperty =
            DependencyProperty.Register(nameof(Delete), typeof(ICommand), typeof(HomePageButton), new UIPropertyMetadata(null));


        public ICommand Delete { get { return (ICommand)GetValue(DeleteProperty); } set { SetValue(DeleteProperty, value); } }


        public static readonly DependencyProperty CancelProperty =
            DependencyProperty.Register(nameof(Cancel), typeof(ICommand), typeof(HomePageButton), new UIPropertyMetadata(null));


        public ICommand Cancel { get { return (ICommand)GetValue(CancelProperty); } set { SetValue(CancelProperty, value); } }


        #endregion //dependency properites


        public HomePageButton()
        {
            InitializeComponent();
        }
    }
}
