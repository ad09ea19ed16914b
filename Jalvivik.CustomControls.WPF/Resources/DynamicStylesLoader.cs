/*
 * Adds each style from Dynamic_Styles.xaml to a control's Resources unless the control already
 * resolves that key. Every key must be a string, as the foreach cast requires.
 */
namespace Jalvivik.CustomControls.WPF.Resources {
    using System;
    using System.Windows;
    public class DynamicStylesLoader {
        public static void LoadDefaultsInto(FrameworkElement control) {
            ResourceDictionary resource = (ResourceDictionary)Application.LoadComponent(new Uri("/Jalvivik.CustomControls.WPF;component/Resources/Dynamic_Styles.xaml", UriKind.Relative));
            foreach (string key in resource.Keys) {
                if (control.TryFindResource(key) == null) {
                    control.Resources.Add(key, resource[key]);
                }
            }
        }
    }
}
