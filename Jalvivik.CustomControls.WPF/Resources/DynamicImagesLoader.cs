/*
 * Works like the strings loader but for Dynamic_Images.xaml: each image key the control cannot
 * already resolve is added to its Resources.
 */
namespace Jalvivik.CustomControls.WPF.Resources {
    using System;
    using System.Windows;
    public class DynamicImagesLoader {
        public static void LoadDefaultsInto(FrameworkElement control) {
            ResourceDictionary resource = (ResourceDictionary)Application.LoadComponent(new Uri("/Jalvivik.CustomControls.WPF;component/Resources/Dynamic_Images.xaml", UriKind.Relative));
            foreach (string key in resource.Keys) {
                if (control.TryFindResource(key) == null) {
                    control.Resources.Add(key, resource[key]);
                }
            }
        }
    }
}
