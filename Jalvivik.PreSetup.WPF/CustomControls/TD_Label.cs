/*
 * Label whose theme style is keyed on its own type and which adds a TextStyle dependency property.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvivik.CustomControls.WPF;

namespace Jalvivik.PreSetup.WPF.CustomControls
{
    public class TD_Label : Label
    {
        public static DependencyProperty TextStyleProperty;

        static TD_Label()
        {
            // Registered without metadata, so TextStyle defaults to the default value of
            // TD_Label_LabelStyle.
            TextStyleProperty = DependencyProperty.Register(nameof(TextStyle), typeof(TD_Label_LabelStyle), typeof(TD_Label));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_Label), new FrameworkPropertyMetadata(typeof(TD_Label)));
        }

        public TD_Label_LabelStyle TextStyle
        {
            get { return (TD_Label_LabelStyle)GetValue(TextStyleProperty); }
            set { SetValue(TextStyleProperty, value); }
        }
    }
}
