/*
 * A WPF control that shortens its Text to fit the width of its parent Grid and publishes the
 * outcome through Message and IsTruncated. On Loaded it measures against the Grid's ActualWidth
 * and, if AutoResize is true at that moment, subscribes to the Grid's SizeChanged so later width
 * changes are remeasured. A change to Text after loading is remeasured at once. Without a Grid
 * parent, Message is just a copy of Text. DrawMessage keeps shortening a candidate string,
 * measuring it each time with FormattedText, until it fits.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_TruncatedMessage : Control
    {
        /// <summary>
        /// Defaults to Middle and has no change callback, so a new value is used only at the next
        /// load, Text change or resize.
        /// </summary>
        public static readonly DependencyProperty TruncationStyleProperty =
DependencyProperty.Register("TruncationStyle", typeof(TruncationStyle), typeof(TD_TruncatedMessage), new UIPropertyMetadata(TruncationStyle.Middle));

        /// <summary>
        /// Text is the only property with a change callback, and OnValueChanged recomputes Message
        /// from it.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TD_TruncatedMessage), new UIPropertyMetadata(string.Empty, OnValueChanged));

        /// <summary>
        /// Holds the output of DrawMessage, or Text unchanged when there is no Grid parent.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(TD_TruncatedMessage), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Set by DrawMessage and also read by it: the first shortening step removes three
        /// characters only while this is false.
        /// </summary>
        public static readonly DependencyProperty IsTruncatedProperty = DependencyProperty.Register("IsTruncated", typeof(bool), typeof(TD_TruncatedMessage), new UIPropertyMetadata(false));

        public static readonly DependencyProperty ShowIconProperty =
            DependencyProperty.Register("ShowIcon", typeof(bool), typeof(TD_TruncatedMessage), new UIPropertyMetadata(true));

        public static readonly DependencyProperty AutoResizeProperty =
            DependencyProperty.Register("AutoResize", typeof(bool), typeof(TD_TruncatedMessage), new UIPropertyMetadata(false));

        static TD_TruncatedMessage()
        {

            // Makes the control look up a default style keyed by its own type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_TruncatedMessage), new FrameworkPropertyMetadata(typeof(TD_TruncatedMessage)));
        }

        #region Properties
        public TruncationStyle TruncationStyle
        {
            get { return (TruncationStyle)this.GetValue(TruncationStyleProperty); }
            set { this.SetValue(TruncationStyleProperty, value); }
        }

        /// <summary>
        /// The text to show
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The processed text, when the text is truncated
        /// </summary>
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Determines whether the text was truncated
        /// </summary>
        public bool IsTruncated
        {
            get { return (bool)GetValue(IsTruncatedProperty); }
            set { SetValue(IsTruncatedProperty, value); }
        }

        /// <summary>
        /// Determines whether to leave room for an icon
        /// </summary>
        public bool ShowIcon
        {
            get { return (bool)GetValue(ShowIconProperty); }
            set { SetValue(ShowIconProperty, value); }
        }

        /// <summary>
        /// Auto resize the text if the parent size has changed
        /// </summary>
        public bool AutoResize
        {
            get { return (bool)GetValue(AutoResizeProperty); }
            set { SetValue(AutoResizeProperty, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Attached to the parent Grid only when AutoResize was true at load, and measures against
        /// that Grid's new width.
        /// </summary>
        private void container_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Message = DrawMessage(e.NewSize.Width);
        }

        public TD_TruncatedMessage()
        {
            this.Loaded += TD_TruncatedMessage_Loaded;
        }



        private void TD_TruncatedMessage_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses the direct visual parent, so the control is measured only when it sits
            // immediately inside a Grid.
            Grid parent = VisualTreeHelper.GetParent(this) as Grid;
            if (parent != null)
            {
                Message = DrawMessage(parent.ActualWidth);
                if (AutoResize)
                    parent.SizeChanged += container_SizeChanged;
            }
            else
                Message = Text;

        }
        private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

            var control = (TD_TruncatedMessage)obj;
            // Before loading, a Text change is ignored here, because the Loaded handler performs
            // the first measure anyway.
            if (!control.IsLoaded)
                return;
            Grid parent = VisualTreeHelper.GetParent(control) as Grid;
            if (parent != null)
                control.Message = control.DrawMessage(parent.ActualWidth);
            else
                control.Message = control.Text;

        }

        /// <summary>
        /// This adds logic to handle text truncation
        /// </summary>
        private string DrawMessage(double width)
        {

            // Null or empty text gives an empty Message and leaves IsTruncated unchanged.
            if (string.IsNullOrEmpty(Text))
                return "";

            //user does not even know the size
            if (width == 0)
                return Text;


            // For example, a width of 200 becomes 172 when the icon is shown.
            if (ShowIcon)
                width -= 28; //give some padding for the icon and margin


            // The text is measured with this control's font settings and the DPI scale of its
            // visual.
            FormattedText formattedText = new FormattedText(Text,
                                                            CultureInfo.CurrentCulture,
                                                            FlowDirection.LeftToRight,
                                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                                                            FontSize,
                                                            Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

            //if we can see the message, then no need to continue
            if (formattedText.Width + 10 <= width)
            {
                IsTruncated = false;
                return Text;
            }

            string result;
            //Text is wider than control, we are going to start chopping the text based on truncation style
            int length = Text.Length;
            // For 40-character text, the first pass tries length 37, then 36, 35 and so on.
            // Because IsTruncated stays true from earlier calls, a later call starts by removing
            // only one character.
            do
            {
                if (!IsTruncated)
                {
                    IsTruncated = true;

                    length = length - 3; //shortwn down so we have room for '...'
                }
                else
                {
                    length--;
                }


                // When even two characters will not fit, the full text is returned and IsTruncated
                // stays true.
                if (length < 2)
                    return Text; //we can't truncate futher, so just exit the function



                // With length 37, End style yields the first 37 characters plus "...", which is 40
                // characters, so only the later steps actually narrow the text.
                if (TruncationStyle == TruncationStyle.Middle)
                    result = GetTruncatedPathString(Text, length);
                else
                    result = string.Concat(Text.Substring(0, length), "...");


                formattedText = new FormattedText(result,
                                                CultureInfo.CurrentCulture,
                                                FlowDirection.LeftToRight,
                                                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                                                FontSize,
                                                Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);


            } while (!(formattedText.Width + 10 <= width));

            // This is the last candidate that fitted within the width.
            return result;

        }

        /// <summary>
        /// Truncate the middle of the string
        /// </summary>
        private string GetTruncatedPathString(string path, int maxlength)
        {
            // The length check is needed because Substring would fail if the path were shorter
            // than the requested halves.
            if (path.Length <= maxlength)
                return path;

            // Integer division: maxlength 10 keeps 3 characters on each side, for example
            // "abc...xyz". Any maxlength from 2 to 4 keeps none, which leaves just "...".
            var length = (maxlength - 3) / 2;
            var firstHalf = path.Substring(0, length);
            var secondHalf = path.Substring(path.Length - length, length);
            return firstHalf + "..." + secondHalf;

        }
        #endregion



    }
}
