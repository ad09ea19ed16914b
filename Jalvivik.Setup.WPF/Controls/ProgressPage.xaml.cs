using System.Windows.Controls;

namespace Jalvivik.Setup.WPF.Controls
{
    /// <summary>
    /// Interaction logic for ProgressPage.xaml; everything it shows is bound to ProgressPageVM.
    /// </summary>
    public partial class ProgressPage : UserControl
    {
        public ProgressPage()
        {
            // Only loads the XAML; progress values arrive through data binding.
            InitializeComponent();
        }
    }
}
