/*
 * Copies each default string from the library's Dynamic_Strings.xaml into a control's own
 * Resources, skipping any key the control can already resolve. Values defined by the control, its
 * ancestors or the application therefore take precedence.
 */
namespace Jalvivik.CustomControls.WPF.Resources {
    using System;
    using System.Windows;

    public class DefaultStringsLoader {
        public static void LoadDefaultsInto(FrameworkElement control) {
            ResourceDictionary resource = (ResourceDictionary)Application.LoadComponent(new Uri("/Jalvivik.CustomControls.WPF;component/Resources/Dynamic_Strings.xaml", UriKind.Relative));
            foreach (string key in resource.Keys) {
                if (control.TryFindResource(key) == null) {
                    control.Resources.Add(key, resource[key]);
                }
            }
        }
    }
}
