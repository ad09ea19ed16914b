/*
 * Two multi-value converters combine bound booleans into a Visibility: one shows the element only
 * when every value is true, the other when at least one is.
 */
namespace Jalvivik.CustomControls.WPF.Converters {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    #region All"MULTI"Converter

    public class AllBoolToVisibilityMultiConverter : MarkupExtension, IMultiValueConverter {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
        // A null array or any null element collapses the element before the values are tested.
        if (values == null || values.Any(value => value == null)) 
            return Visibility.Collapsed;
        // Non-bool values count as false. An empty array passes All and gives Visible, while
        // [true, "x"] gives Collapsed.
        if (!values.All(value => value is bool && (bool)value))
            return Visibility.Collapsed;

        return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }
    }
    #endregion

    #region Any"MULTI"Converter

    public class AnyBoolToVisibilityMultiConverter : MarkupExtension, IMultiValueConverter {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values == null || values.Any(value => value == null))
                return Visibility.Collapsed;
            // Here an empty array gives Collapsed and [false, true] gives Visible. A null element
            // still collapses the element, even when a true value sits beside it.
            if (!values.Any(value => value is bool && (bool)value))
                return Visibility.Collapsed;

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return this;
        }
    }
    #endregion
}
