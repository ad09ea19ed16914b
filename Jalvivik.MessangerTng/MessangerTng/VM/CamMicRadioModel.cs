/*
 * Converts a UIItem into a bindable camera/microphone choice and back again. The item's Data
 * string travels as the integer Duration in both directions.
 */
using Button = System.Windows.Controls.Button;
using Jalvivik.MessangerTng.WPF.Views;
using Jalvivik.ObjectModule.Messages;
using System;
using System.Windows.Automation;

namespace Jalvivik.MessangerTng.VM
{
    public class CamMicRadioModel
    {
        public string Text { get; set; }
        public ActionID ID { get; set; }
        public bool Selected { get; set; }
        public int Duration { get; set; }
        /// <summary>
        /// Computed from ID on every read and has no setter; it is true only for
        /// ActionID.PickATime.
        /// </summary>
        public bool ShowDuration
        {
            get
            {
                return this.ID == ActionID.PickATime;
            }
        }

        /// <summary>
        /// Int32.Parse throws on null or non-numeric Data, so every UIItem passed here needs a
        /// whole number in Data.
        /// </summary>
        public static CamMicRadioModel From(UIItem uiItem)
        {
            return new CamMicRadioModel
            {
                ID = uiItem.ID,
                Text = uiItem.Text,
                Selected = uiItem.Selected,
                Duration = Int32.Parse(uiItem.Data)
            };
        }

        public UIItem ToUIItem()
        {
            return new UIItem
            {
                ID = this.ID,
                Text = this.Text,
                Selected = this.Selected,
                Data = this.Duration.ToString()
            };
        }
    }
}
