/*
 * Button whose theme style is keyed on its own type, with a ButtonType property that defaults to
 * Secondary and an IsTextContent flag that the control keeps in step with whether its content is a
 * plain string.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvivik.CustomControls.WPF;


namespace Jalvivik.PreSetup.WPF.CustomControls
{
    public class TD_Button : Button
    {
        public static DependencyProperty ToolTipPositionProperty;
        public static DependencyProperty ButtonTypeProperty;
        public static DependencyProperty IsTextContentProperty;

        static TD_Button()
        {
            // Without this, the control keeps Button's style key and a TD_Button theme style is
            // never applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_Button), new FrameworkPropertyMetadata(typeof(TD_Button)));

            ButtonTypeProperty = DependencyProperty.Register(nameof(ButtonType), typeof(ButtonType), typeof(TD_Button), new PropertyMetadata(ButtonType.Secondary));
            IsTextContentProperty = DependencyProperty.Register(nameof(IsTextContent), typeof(bool), typeof(TD_Button), new PropertyMetadata(true));
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            // String content sets the flag to true; any other content, such as an Image or null,
            // sets it to false.
            IsTextContent = newContent is string;
            base.OnContentChanged(oldContent, newContent);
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
    }
}
