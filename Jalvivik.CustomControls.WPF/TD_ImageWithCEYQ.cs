/*
 * Shows an image and overlays a text whose colour, font, size and position come from a JSON
 * settings file stored next to the image under the image path plus ".ceyq". Setting ImagePath
 * loads the bitmap and records that settings path, and setting ImageText records the text; each
 * change then calls DrawCEYQ. DrawCEYQ does nothing until both are present. It then reads the file
 * from a pack URI or from disk, fills the styling properties and applies the template. Next it
 * measures the text against the template part "ceyq" and shifts the bottom margin by the text's
 * descent. Exceptions in both callbacks are swallowed, so properties assigned before a failure
 * stay as they were set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using ConsoleDisplaySettings = Jalvivik.ObjectModule.ConsoleDisplaySettings;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace Jalvivik.CustomControls.WPF
{
    public class TD_ImageWithCEYQ : Control
    {
        static TD_ImageWithCEYQ()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TD_ImageWithCEYQ), new FrameworkPropertyMetadata(typeof(TD_ImageWithCEYQ)));
        }

        #region 图片

        public System.Windows.Media.ImageSource ImageSource
        {
            get { return (System.Windows.Media.ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// Filled by ImagePath's change callback, or set to null when the path is empty. Setting it
        /// directly shows an image without reading any settings file.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(System.Windows.Media.ImageSource), typeof(TD_ImageWithCEYQ));


        public string ImagePath
        {
            get { return (string)GetValue(ImagePathProperty); }
            set { SetValue(ImagePathProperty, value); }
        }

        /// <summary>
        /// The default is null. Each change reloads the bitmap, rederives the settings path and
        /// runs DrawCEYQ again.
        /// </summary>
        public static readonly DependencyProperty ImagePathProperty =
            DependencyProperty.Register("ImagePath", typeof(string), typeof(TD_ImageWithCEYQ), new PropertyMetadata(ImagePathProperty_Changed));

        public System.Windows.Media.Brush ImageColor
        {
            get { return (System.Windows.Media.Brush)GetValue(ImageColorProperty); }
            set { SetValue(ImageColorProperty, value); }
        }

        /// <summary>
        /// ImageColor, ImageMargin, ImageFont and ImageFontSize are overwritten by DrawCEYQ each
        /// time it reaches them, so values set from outside last until the next ImagePath or
        /// ImageText change.
        /// </summary>
        public static readonly DependencyProperty ImageColorProperty =
            DependencyProperty.Register("ImageColor", typeof(Brush), typeof(TD_ImageWithCEYQ));

        public Thickness ImageMargin
        {
            get { return (Thickness)GetValue(ImageMarginProperty); }
            set { SetValue(ImageMarginProperty, value); }
        }

        public static readonly DependencyProperty ImageMarginProperty =
            DependencyProperty.Register("ImageMargin", typeof(Thickness), typeof(TD_ImageWithCEYQ));

        public System.Windows.Media.FontFamily ImageFont
        {
            get { return (System.Windows.Media.FontFamily)GetValue(ImageFontProperty); }
            set { SetValue(ImageFontProperty, value); }
        }

        public static readonly DependencyProperty ImageFontProperty =
            DependencyProperty.Register("ImageFont", typeof(FontFamily), typeof(TD_ImageWithCEYQ));

        public double ImageFontSize
        {
            get { return (double)GetValue(ImageFontSizeProperty); }
            set { SetValue(ImageFontSizeProperty, value); }
        }

        public static readonly DependencyProperty ImageFontSizeProperty =
            DependencyProperty.Register("ImageFontSize", typeof(double), typeof(TD_ImageWithCEYQ));

        public double ImageHeight
        {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight", typeof(double), typeof(TD_ImageWithCEYQ));

        #endregion

        #region ceyq

        public string ImageText
        {
            get { return (string)GetValue(ImageTextProperty); }
            set { SetValue(ImageTextProperty, value); }
        }

        /// <summary>
        /// DrawCEYQ assigns the same text back to ImageText at its end; an equal value raises no
        /// change, so the callback does not recurse.
        /// </summary>
        public static readonly DependencyProperty ImageTextProperty =
            DependencyProperty.Register("ImageText", typeof(string), typeof(TD_ImageWithCEYQ), new PropertyMetadata(ProductTextProperty_Changed));

        /// <summary>
        /// 按配置文件绘制图片上的文字
        /// </summary>
        private void DrawCEYQ()
        {
            // Needing both fields means that whichever of ImagePath and ImageText is set second
            // triggers the actual drawing.
            if (string.IsNullOrEmpty(_ceyqPath) || string.IsNullOrEmpty(_ceyqText))
                return;

            // A failure such as a missing file, bad JSON, an unknown colour or a template part
            // without font properties is swallowed. Properties assigned before that point keep
            // their new values, and ImageText is not reassigned.
            try { 
            string jsonStr = null;

            if (_ceyqPath.ToLower().StartsWith("pack"))
            {
                var uriLogo = new Uri(_ceyqPath);
                var logoResourceStream = _ceyqPath.ToLower().Contains("siteoforigin") ? Application.GetRemoteStream(uriLogo) : Application.GetResourceStream(uriLogo);
                using (var reader = new StreamReader(logoResourceStream.Stream))
                {
                    jsonStr = reader.ReadToEnd();
                }
            }
            else
            {
                // For an image at C:\img\logo.png this reads C:\img\logo.png.ceyq.
                jsonStr = System.IO.File.ReadAllText(_ceyqPath);
            }

            var ceyqInfo = NewtonsoftHelper.DeserializeObject<ConsoleDisplaySettings.LogoCEYQInfo>(jsonStr, true);


            // The colour string goes through BrushConverter, so values such as "#FF0000" or a
            // named colour like "Red" are accepted.
            ImageColor = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(ceyqInfo.Color);

            // Only the left and bottom margins come from the file; the bottom is reduced further
            // once the text has been measured.
            ImageMargin = new Thickness(ceyqInfo.LeftMargin, 0, 0, ceyqInfo.BottomMargin);

            ImageFontSize = ceyqInfo.FontSize;

            // The font value is a resource key into this assembly's Global.xaml dictionary, which
            // is reloaded on each call. An unknown key falls back to the control's own FontFamily.
            var commonRes = (ResourceDictionary)Application.LoadComponent(new Uri("/Jalvivik.CustomControls.WPF;component/Resources/Global.xaml", UriKind.Relative));

            if (commonRes.Contains(ceyqInfo.Font))
            {
                ImageFont = commonRes[ceyqInfo.Font] as FontFamily;
            }
            else
            {
                ImageFont = FontFamily;
            }

            // ApplyTemplate runs first so that GetTemplateChild can find "ceyq" even when this
            // code runs from a property callback before templating. Without a template or that
            // part, the bottom margin is not adjusted.
            this.ApplyTemplate();

            var obj1 = this.GetTemplateChild("ceyq");

            if (obj1 != null)
            {
                // Subtracting the descent lowers the text so that its baseline, not its line
                // bottom, sits at the configured margin. If BottomMargin is 10 and the descent is
                // 5.3, the bottom margin becomes 4.7.
                var bottomMargin2 = CalculateBaseline(obj1, _ceyqText, this.ImageFont, this.ImageFontSize);

                ImageMargin = new Thickness(ImageMargin.Left, ImageMargin.Top, ImageMargin.Right, ImageMargin.Bottom - bottomMargin2);
            }

            ImageText = _ceyqText;
            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// The text is stored in the field first, because DrawCEYQ reads _ceyqText rather than the
        /// property.
        /// </summary>
        private static void ProductTextProperty_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TD_ImageWithCEYQ ceyqControl = (TD_ImageWithCEYQ)obj;

            ceyqControl._ceyqText = e.NewValue as string;

            ceyqControl.DrawCEYQ();
        }

        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();


        }


        /// <summary>
        /// The settings path, derived as the image path plus ".ceyq", for example logo.png becomes
        /// logo.png.ceyq.
        /// </summary>
        private string _ceyqPath;

        /// <summary>
        /// The last text received through ImageText; DrawCEYQ needs it together with _ceyqPath.
        /// </summary>
        private string _ceyqText;

        private static void ImagePathProperty_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            try
            {

            TD_ImageWithCEYQ ceyqControl = (TD_ImageWithCEYQ)obj;

            string imageFile = e.NewValue as string;

            bool isValidImage = !string.IsNullOrEmpty(imageFile);

            // new Uri needs an absolute path or URI. A relative path throws before either
            // assignment, and the exception is caught, so ImageSource and _ceyqPath keep their old
            // values.
            ceyqControl.ImageSource = isValidImage ? new System.Windows.Media.Imaging.BitmapImage(new Uri(imageFile)) : null;

            // For a null or empty path this is just ".ceyq", because concatenating null gives an
            // empty string; DrawCEYQ then tries to read that name.
            ceyqControl._ceyqPath = imageFile + ".ceyq";

            ceyqControl.DrawCEYQ();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 反射获取基线
        /// </summary>
        public double CalculateBaseline(object textObject, string theText, FontFamily fontFamily, double fontSize)
        {
            // NaN is returned when no object is given; DrawCEYQ calls this only with a non-null
            // part.
            double result = double.NaN;
            if (textObject != null)
            {
                Type type = textObject.GetType();
                BindingFlags getSetFlags = BindingFlags.Instance | BindingFlags.Public;
                // Reflection lets any element with public FontStyle, FontWeight and FontStretch
                // properties, such as a TextBlock, serve as the part. If a property is missing,
                // the PropertyInfo is null and GetValue throws, which DrawCEYQ swallows.
                PropertyInfo style = type.GetProperty("FontStyle", getSetFlags);
                PropertyInfo weight = type.GetProperty("FontWeight", getSetFlags);
                PropertyInfo stretch = type.GetProperty("FontStretch", getSetFlags);
                FontStyle fontStyle = (FontStyle)(style.GetValue(textObject, null));
                FontWeight fontWeight = (FontWeight)(weight.GetValue(textObject, null));
                FontStretch fontStretch = (FontStretch)(stretch.GetValue(textObject, null));
                Typeface typeface = new Typeface(fontFamily, fontStyle, fontWeight, fontStretch);
                FormattedText formattedText = new FormattedText(theText, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, 1d);
                result = formattedText.Height - formattedText.Baseline;
            }
            return result;
        }
    }
}
