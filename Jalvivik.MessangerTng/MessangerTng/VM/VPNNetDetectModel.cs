/*
 * Converts a UIItem into a bindable model carrying its ID, text and selection state, and back
 * again. Unlike the other item models, it carries no Data value in either direction, so ToUIItem
 * leaves Data at its default.
 */
using Jalvivik.ObjectModule.Messages;
using System.Windows.Automation;

namespace Jalvivik.MessangerTng.VM
{
    public class VPNNetDetectModel
    {
        public string Text { get; set; }
        public ActionID ID { get; set; }
        public bool Selected { get; set; }


        public static VPNNetDetectModel From(UIItem uiItem)
        {
            return new VPNNetDetectModel
            {
                ID = uiItem.ID,
                Text = uiItem.Text,
                Selected = uiItem.Selected
            };
        }

        public UIItem ToUIItem()
        {
            return new UIItem
            {
                ID = this.ID,
                Text = this.Text,
                Selected = this.Selected
            };
        }
    }
}
