/*
 * Two WPF value converters turn a ReportSeverity into a siteoforigin pack URI string for a status
 * image. The first picks full-size status icons and the second picks bullet icons. Anything whose
 * ToString gives a severity name also works as input. Both follow the same path: null input gives
 * null, the value is parsed into the enum, and a switch picks either an image path or null where
 * no image should show. Each derives from MarkupExtension and returns itself, so it can be used
 * inline in a binding without a resource declaration. Conversion is one-way, and ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using Jalvivik.ObjectModule;

namespace Jalvivik.CustomControls.WPF.Converters {
    /// <summary>
    /// Converts a report severity to the pack URI of its status icon.
    /// </summary>
    public class SeverityToStatusIconSourceConverter : MarkupExtension, IValueConverter {

        /// <summary>
        /// The returned string is a siteoforigin pack URI, so the image is looked up in an Assets
        /// folder beside the application, not inside the assembly.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
    	    if (value == null) {
                return null;
            }

            ReportSeverity enumValue;
            // The parse result is not checked. When the text names no member, enumValue keeps
            // default(ReportSeverity) and the switch runs on that. A string such as "High" works
            // as well as the enum value itself.
            Enum.TryParse(value.ToString(), out enumValue);

            switch (enumValue) {

                case ReportSeverity.None:
                    return null;

                // Normal and Low share the green checkmark, and Medium and MediumPaused below
                // share the yellow warning.
                case ReportSeverity.Normal:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Icon_Checkmark_Green.png";

                case ReportSeverity.Low:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Icon_Checkmark_Green.png";

                case ReportSeverity.Medium:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Icon_Warning_Yellow.png";

                case ReportSeverity.High:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Icon_Critical_Red.png";

                // The bullet kinds get no status image, like None and any value without a case.
                case ReportSeverity.Bullet:
                    return null;

                case ReportSeverity.BulletIdented:
                    return null;

                case ReportSeverity.Tooltip:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Icon_Discovery.png";

                case ReportSeverity.MediumPaused:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Icon_Warning_Yellow.png";

                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }
    }


    /// <summary>
    /// Converts a report severity to the pack URI of its status bullet icon.
    /// </summary>
    public class SeverityToStatusBulletIconSourceConverter : MarkupExtension, IValueConverter {

        /// <summary>
        /// This is the same mapping as the icon converter but with Status_Bullet_ images, so a
        /// severity added to one switch needs a matching case here.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value == null) {
                return null;
            }

            ReportSeverity enumValue;
            Enum.TryParse(value.ToString(), out enumValue);

            switch (enumValue) {

                case ReportSeverity.None:
                    return null;

                case ReportSeverity.Normal:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Bullet_Checkmark_Green.png";

                case ReportSeverity.Low:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Bullet_Checkmark_Green.png";

                case ReportSeverity.Medium:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Bullet_Warning_Yellow.png";

                case ReportSeverity.High:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Bullet_Critical_Red.png";

                case ReportSeverity.Bullet:
                    return null;

                case ReportSeverity.BulletIdented:
                    return null;

                case ReportSeverity.Tooltip:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Bullet_Discovery.png";
            
                case ReportSeverity.MediumPaused:
                    return "pack://siteoforigin:,,,/Assets/CDLP/Status_Bullet_Warning_Yellow.png";

                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }
    }

}
