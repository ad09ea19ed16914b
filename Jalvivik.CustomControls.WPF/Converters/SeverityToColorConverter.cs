/*
 * Picks an application resource by key for a severity: the bound value's string form is parsed
 * into ReportSeverity, and each listed member maps to one of five keys, with undefined values
 * going to the primary text key. ConvertBack throws, so only one-way bindings work.
 */
using Jalvivik.ObjectModule;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Jalvivik.CustomControls.WPF.Converters
{
    /// <summary>
    /// Converter that maps a report severity to a color resource of the application
    /// </summary>
    public class SeverityToColorConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Null returns null; otherwise, for example, SeverityEnum.Medium becomes "Medium", parses
        /// to ReportSeverity.Medium and yields the Color_Warning resource.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            ReportSeverity Severity;
            // The result is not checked: an unparsable string leaves Severity at the enum's
            // default value, and a number with no named member parses and falls to the default
            // branch.
            Enum.TryParse(value.ToString(), out Severity);

            switch (Severity)
            {
                case ReportSeverity.None:
                    return Application.Current.FindResource("Color_PrimaryText");
                case ReportSeverity.Normal:
                    return Application.Current.FindResource("Color_OK");
                case ReportSeverity.Low:
                    return Application.Current.FindResource("Color_OK");
                case ReportSeverity.Medium:
                    return Application.Current.FindResource("Color_Warning");
                case ReportSeverity.High:
                    return Application.Current.FindResource("Color_Critical");
                case ReportSeverity.Bullet:
                    return Application.Current.FindResource("Color_PrimaryText");
                case ReportSeverity.BulletIdented:
                    return Application.Current.FindResource("Color_PrimaryText");
                case ReportSeverity.Tooltip:
                    return Application.Current.FindResource("Color_Info");
                case ReportSeverity.MediumPaused:
                    return Application.Current.FindResource("Color_Warning");
                default:
                    return Application.Current.FindResource("Color_PrimaryText");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning the instance lets XAML use the converter inline without declaring it as a
        /// resource first.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
