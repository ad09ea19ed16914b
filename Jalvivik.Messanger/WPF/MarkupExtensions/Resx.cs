using System;
using System.Windows.Markup;
using Jalvivik.ObjectModule;


namespace Jalvivik.Messanger.WPF.MarkupExtensions
{
    /// <summary>
    /// A convenient MarkupExtension for accessing resource items declared in a Resources.resx file
    /// </summary>
    public class Resx : MarkupExtension
    {
        /// <summary>
        /// The ID of the resource item
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Marks up a resource item value
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The string is fixed when the markup is loaded; a plain string result does not update
            // if the resources change afterwards.
            return ResourceMgr.Instance.GetStringValue(ID, "");
        }
    }
}
