using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Jalvivik.ManagementConsole.WPF.Converters
{
    /// <summary>
    /// Collapsed for true, Visible otherwise: shows the list panel while the "no items" panel,
    /// bound to the same flag, is hidden.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and non-bool values count as false and give Visible.
            return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both map back to true; a non-Visibility value gives false.
            return value is Visibility v && v != Visibility.Visible;
        }
    }
}
