/*
 * Creates a WPF label that looks up its default style by its own type and adds a TextStyle
 * dependency property for that style to use.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    /// <summary>
    /// Label whose font and colour follow its TextStyle.
    /// </summary>
    public class TD_Label : Label
    {
        public static readonly DependencyProperty TextStyleProperty =
            DependencyProperty.Register(nameof(TextStyle), typeof(TD_Label_LabelStyle), typeof(TD_Label));

        static TD_Label()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_Label), new FrameworkPropertyMetadata(typeof(TD_Label)));
        }

        public TD_Label_LabelStyle TextStyle
        {
            get { return (TD_Label_LabelStyle)GetValue(TextStyleProperty); }
            set { SetValue(TextStyleProperty, value); }
        }
    }
}
