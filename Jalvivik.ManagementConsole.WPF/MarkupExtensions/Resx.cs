using Jalvivik.ObjectModule;
using System;
using System.Windows.Markup;

namespace Jalvivik.ManagementConsole.WPF.MarkupExtensions
{
    /// <summary>
    /// The console's text with the given resource ID, read once when the markup loads.
    /// </summary>
    public class Resx : MarkupExtension
    {
        public string ID { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // serviceProvider is never read, so callers may pass null, as VpnTrustedNetworks does.
            return ResourceMgr.Instance.GetStringValue(ID, "");
        }
    }
}
