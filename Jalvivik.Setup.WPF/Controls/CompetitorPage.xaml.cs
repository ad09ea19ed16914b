using System.Windows.Controls;

namespace Jalvivik.Setup.WPF.Controls
{
    /// <summary>
    /// Interaction logic for CompetitorPage.xaml; everything it shows is bound to CompetitorPageVM.
    /// </summary>
    public partial class CompetitorPage : UserControl
    {
        public CompetitorPage()
        {
            // InitializeComponent loads the XAML; the page has no other code-behind.
            InitializeComponent();
        }
    }
}
