using System.Windows.Controls;

namespace Jalvivik.Setup.WPF.Controls
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml; everything it shows is bound to ErrorPageVM.
    /// </summary>
    public partial class ErrorPage : UserControl
    {
        public ErrorPage()
        {
            // Builds the controls from the XAML; all behaviour lives in bindings.
            InitializeComponent();
        }
    }
}
