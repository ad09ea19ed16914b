/*
 * Code-behind for a window that only loads its XAML-defined content and holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Jalvivik.Messanger.WPF
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            this.InitializeComponent();
        }
    }
}
