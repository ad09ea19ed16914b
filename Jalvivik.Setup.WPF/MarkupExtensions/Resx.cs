/*
 * Supplies a XAML value by looking up ID through ResourceMgr's GetStringValue, passing an empty
 * string as its second argument.
 */
using Jalvivik.ObjectModule;
using System;

namespace Jalvivik.Setup.WPF.MarkupExtensions
{
    public class Resx : System.Windows.Markup.MarkupExtension
    {
        public string ID { get; set; }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return ResourceMgr.Instance.GetStringValue(ID, "");
        }
    }
}
