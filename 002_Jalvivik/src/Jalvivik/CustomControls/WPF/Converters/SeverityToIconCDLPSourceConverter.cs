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
            // If parsing fails, mySeverity holds the enum's zero value, so unrecognised text lands
            // in whichever case matches zero, or in default.
            Enum.TryParse(value.ToString(), out ReportSeverity mySeverity);
            switch (mySeverity)
            {
                case ReportSeverity.Undefined:
                    return null;

                case ReportSeverity.Informational:
                    // siteoforigin paths resolve against the application's launch folder, so these
                    // images must be deployed beside the executable rather than embedded. A string
                    // is returned and WPF converts it when bound to an image source.
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Secured.png";

                case ReportSeverity.Success:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Secured.png";

                case ReportSeverity.Caution:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Alerted.png";

                case ReportSeverity.Failure:
                    return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_NotSecured.png";

                case ReportSeverity.Warning:
                       return "pack://siteoforigin:,,,/Assets/CDLP/HomePageStatus_Alerted.png";

                case ReportSeverity.Tip:
                        return "pack://siteoforigin:,,,/Assets/CDLP/Icon_Lightbulb.png";

                case ReportSeverity.Hint:
                        return "pack://siteoforigin:,,,/Assets/CDLP/Icon_Tooltip.png";

                case ReportSeverity.Guidance:
                        return "pack://siteoforigin:,,,/Assets/CDLP/Icon_Puzzle.png";

                default: return null;
            }
        }

        /// <summary>
        /// Returning this lets XAML use the converter inline as a markup extension, with no
        /// resource declaration.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        /// <summary>
        /// Only one-way bindings are supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
