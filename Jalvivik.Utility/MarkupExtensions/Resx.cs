/*
 * A markup extension that gives a XAML property the string ResourceMgr returns for ID.
 */
using Jalvivik.ObjectModule;
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace Jalvivik.Utility.WPF.MarkupExtensions
{
    public class Resx : MarkupExtension
    {
        public string ID { get; set; }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The lookup runs each time XAML applies the extension, and serviceProvider is never
            // consulted.
            return ResourceMgr.Instance.GetStringValue(ID,"");
        }
    }

}
