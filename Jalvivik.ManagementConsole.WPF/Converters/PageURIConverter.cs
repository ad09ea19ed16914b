using System;
using System.Globalization;
using System.Windows.Data;

namespace Jalvivik.ManagementConsole.WPF.Converters
{
    /// <summary>
    /// Turns the selected page (its view model, or its view when dynamic views are on) into the
    /// relative URI of the page's XAML: SecurityPageVM and SecurityPageView both give
    /// "/SecurityPage.xaml". Null gives null.
    /// </summary>
    public class PageURIConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // Uses the runtime type's short name, so the namespace plays no part.
            string name = value.GetType().Name;
            // Only one suffix is stripped, and VM is checked first. A type named Foo keeps its
            // name and gives "/Foo.xaml".
            if (name.EndsWith("VM"))
            {
                name = name.Substring(0, name.Length - 2);
            }
            else if (name.EndsWith("View"))
            {
                name = name.Substring(0, name.Length - 4);
            }

            return "/" + name + ".xaml";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
