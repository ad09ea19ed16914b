using System.Windows.Controls;

namespace Jalvivik.Setup.WPF.Controls
{
    /// <summary>
    /// Interaction logic for UpdatePage.xaml; everything it shows is bound to UpdatePageVM.
    /// </summary>
    public partial class UpdatePage : UserControl
    {
        public UpdatePage()
        {
            // InitializeComponent must run before any named control is used.
            InitializeComponent();
        }
    }
}
