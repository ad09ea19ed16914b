/*
 * Markup extension that, when the XAML is loaded, replaces its use with the ResourceMgr value for
 * the given ID.
 */
using System;
using System.Windows.Markup;

using Jalvivik.Common.Net35;

namespace Jalvivik.PreSetup.WPF.MarkupExtensions
{    
    public class Resx : MarkupExtension
    {     
        public string ID { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return ResourceMgr.GetValue(ID);
        }
        
    }
}
