using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// A site category of a profile's rule as the site filters page lists it; IsEnabled is the
    /// category's filter switch in the rule itself.
    /// </summary>
    public class WebsiteCategory : NotifyPropertyChangedImp
    {
        /// <summary>
        /// The item is shared, not copied, so switching a category changes the rule it came from.
        /// </summary>
        public URLCategoryGroupItem Item { get; private set; }

        public WebsiteCategory(URLCategoryGroupItem item)
        {
            Item = item;
        }

        public string Name => Item.name;
        public string Description => Item.description;
        public string Color => Item.color;

        public bool IsEnabled
        {
            get { return Item.enabled; }
            set
            {
                // Only a real change writes the item and notifies. Name, Description and Color are
                // read from the item each time and raise no notification.
                if (value != Item.enabled)
                {
                    Item.enabled = value;
                    NotifyPropertyChanged(nameof(IsEnabled));
                }
            }
        }
    }
}
