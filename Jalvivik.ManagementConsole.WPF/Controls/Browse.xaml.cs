/*
 * Code-behind for a user control whose constructor only loads its XAML content; all behavior comes
 * from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.Common;
using static Jalvivik.ManagementConsole.VM.Utils;
using Jalvivik.CustomControls.WPF;

namespace Jalvivik.ManagementConsole.WPF.Controls
{
    /// <summary>
    /// Interaction logic for Browse.xaml
    /// </summary>
    public partial class Browse : UserControl
    {
        
        public Browse()
        {
            InitializeComponent();
            
        }
    }
}
