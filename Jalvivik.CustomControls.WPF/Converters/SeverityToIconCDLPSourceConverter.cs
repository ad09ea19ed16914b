/*
 * Turns a severity value into a site-of-origin pack URI string naming an icon image, for WPF
 * bindings. Convert parses the value's text as ReportSeverity and switches on it, returning null
 * for null input or None. ProvideValue lets XAML use the converter inline as a markup extension.
 */
using Jalvivik.ObjectModule;
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Jalvivik.CustomControls.WPF.Converters
{
    public class SeverityToIconCDLPSourceConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            // The parse result is ignored, so text that fails to parse leaves mySeverity at the
            // enum's zero value and takes that value's case.
            Enum.TryParse(value.ToString(), out ReportSeverity mySeverity);
            switch (mySeverity)
            {
                case ReportSeverity.None:
                    return null;

                // Normal and Low share the secured icon.
                case ReportSeverity.Normal:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Secured.png";

                case ReportSeverity.Low:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Secured.png";

                case ReportSeverity.Medium:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Alerted.png";

                case ReportSeverity.High:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_NotSecured.png";

                case ReportSeverity.Bullet:
                       return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Alerted.png";

                case ReportSeverity.BulletIdented:
                        return "pack://siteoforigin:,,,/Assets/CDLP/Icon_Lightbulb.png";

                case ReportSeverity.Tooltip:
                        return "pack://siteoforigin:,,,/Assets/CDLP/Icon_Tooltip.png";

                case ReportSeverity.MediumPaused:
                        return "pack://siteoforigin:,,,/Assets/CDLP/Icon_Puzzle.png";

                // A numeric string outside the named members parses without error and lands here.
                default: return null;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returning itself means markup usage yields this converter as the binding's
            // converter.
            return this;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way, so a TwoWay binding that writes back through this converter
            // throws.
            throw new NotSupportedException();
        }
    }
}
