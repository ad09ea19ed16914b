/*
 * Binds one ask-update-time choice to the view. It carries a UIItem's ID, text and selection
 * state, together with a click command supplied by the caller. ToUIItem builds a fresh UIItem and
 * puts TimeInhours in its Data field.
 */
using Jalvivik.MessangerTng.WPF.Views;
using Jalvivik.ObjectModule.Messages;
using System.Windows.Automation;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    public class AskUpdateTimeButtonModel
    {
        public string Text { get; set; }
        public ActionID ID { get; set; }
        public bool Selected { get; set; }
        public string TimeInhours { get; set; }
        public ICommand btnAskUpdateTime_Click { get; set; }


        /// <summary>
        /// The command is assigned by reference, so every model built with the same command runs
        /// the same handler.
        /// </summary>
        public static AskUpdateTimeButtonModel From(UIItem uiItem, ICommand buttonClick)
        {
            return new AskUpdateTimeButtonModel
            {
                ID = uiItem.ID,
                Text = uiItem.Text,
                Selected = uiItem.Selected,
                btnAskUpdateTime_Click = buttonClick
            };
        }

        public UIItem ToUIItem()
        {
            return new UIItem
            {
                ID = this.ID,
                Text = this.Text,
                Selected = this.Selected,
                Data = this.TimeInhours

            };
        }
    }
}
