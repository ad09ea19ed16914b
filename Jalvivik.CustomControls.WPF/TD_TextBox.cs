using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    /// <summary>
    /// Text box in the suite's look (its style is in Themes/Generic.xaml).
    /// </summary>
    public class TD_TextBox : TextBox
    {
        static TD_TextBox()
        {
            // Without this override the box keeps the plain TextBox style and ignores the
            // Generic.xaml template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_TextBox), new FrameworkPropertyMetadata(typeof(TD_TextBox)));
        }
    }
}
