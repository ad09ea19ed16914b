/*
 * Creates a WPF button that takes its default template from the theme style keyed to its own type.
 * It adds two dependency properties: ButtonType, which defaults to Secondary, and IsTextContent,
 * which is kept in step with whether Content is a string.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvivik.CustomControls.WPF
{
    /// <summary>
    /// Button whose look follows its ButtonType; IsTextContent tells the template whether the
    /// content is plain text.
    /// </summary>
    public class TD_Button : Button
    {
        public static readonly DependencyProperty ButtonTypeProperty =
            DependencyProperty.Register(nameof(ButtonType), typeof(ButtonType), typeof(TD_Button), new PropertyMetadata(ButtonType.Secondary));

        public static readonly DependencyProperty IsTextContentProperty =
            DependencyProperty.Register(nameof(IsTextContent), typeof(bool), typeof(TD_Button), new PropertyMetadata(true));

        static TD_Button()
        {
            // Without this override the control would fall back to Button's default style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_Button), new FrameworkPropertyMetadata(typeof(TD_Button)));
        }

        public ButtonType ButtonType
        {
            get { return (ButtonType)GetValue(ButtonTypeProperty); }
            set { SetValue(ButtonTypeProperty, value); }
        }

        public bool IsTextContent
        {
            get { return (bool)GetValue(IsTextContentProperty); }
            set { SetValue(IsTextContentProperty, value); }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            // A string gives true. Null or any element, such as an image or panel, gives false.
            IsTextContent = newContent is string;
            base.OnContentChanged(oldContent, newContent);
        }
    }
}
