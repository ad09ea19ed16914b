/*
 * Shows and changes a three-step notification level (off, high, all) as a slider value 0, 1 or 2,
 * plus matching labels and radio buttons. PrepareToShow reads the level string from a
 * NotificationsLevelPacket, maps it to a number, and updates the labels and radio flags without
 * saving. A user change on the slider or a radio goes through the slider setter. That setter asks
 * the authorization service and, inside the callback, stores the value, writes it back through
 * SetNotificationLevelDA and refreshes the labels. The radio flags are never written by their own
 * setters; ChangeVisibleLabel sets them.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Packets.Policies;
using Jalvivik.ObjectModule.Reports;
using System;
namespace Jalvivik.ManagementConsole.VM.Settings
{
    public class NotificationsSettingsVM : BaseVM, IDisposable
    {

        #region INotifyPropertyChanged
        /// <summary>
        /// Starts at -1, outside 0..2, so before PrepareToShow no label or radio matches it.
        /// </summary>
        private double _sliderNotificationsLevel_Value = -1;
        public double sliderNotificationsLevel_Value
        {
            get { return _sliderNotificationsLevel_Value; }
            set
            {
                if (value != _sliderNotificationsLevel_Value)
                {

                    // The store, save, label update and notice all run in the callback handed to
                    // Authorize, so none of them happen unless Authorize invokes it.
                    InteractivityVM.Instance.Authorization.Authorize("Command.NotificationSettingsLevelCommand", () =>
                    {
                        _sliderNotificationsLevel_Value = value;
                        SetNotificationLevelDA();
                        ChangeVisibleLabel(value);
                        NotifyPropertyChanged("sliderNotificationsLevel_Value");
                    }, 0, null);
                }
            }
        }

        /// <summary>
        /// Set false when the stored level is empty. This setter notifies on every assignment, even
        /// of the same value.
        /// </summary>
        private bool _sliderNotificationsLevel_IsEnabled = true;
        public bool sliderNotificationsLevel_IsEnabled
        {
            get { return _sliderNotificationsLevel_IsEnabled; }
            set
            {
                _sliderNotificationsLevel_IsEnabled = value;
                NotifyPropertyChanged("sliderNotificationsLevel_IsEnabled");
            }
        }

        private bool _lblOff_Visible;
        public bool lblOff_Visible
        {
            get { return _lblOff_Visible; }
            set { if (value != _lblOff_Visible) { _lblOff_Visible = value; NotifyPropertyChanged("lblOff_Visible"); } }
        }

        private bool _lblHigh_Visible;
        public bool lblHigh_Visible
        {
            get { return _lblHigh_Visible; }
            set { if (value != _lblHigh_Visible) { _lblHigh_Visible = value; NotifyPropertyChanged("lblHigh_Visible"); } }
        }

        private bool _lblAll_Visible;
        public bool lblAll_Visible
        {
            get { return _lblAll_Visible; }
            set { if (value != _lblAll_Visible) { _lblAll_Visible = value; NotifyPropertyChanged("lblAll_Visible"); } }
        }

        //Radio Buttons
        private bool _radSettingsOff_Checked;
        /// <summary>
        /// Checking a radio does not set its own field; it only forwards a slider value (here 0),
        /// and ChangeVisibleLabel later sets all three radio fields from that value. Unchecking is
        /// ignored.
        /// </summary>
        public bool radSettingsOff_Checked
        {
            get { return _radSettingsOff_Checked; }
            set
            {
                if (value != _radSettingsOff_Checked)
                {
                    if (value)
                    {
                        this.sliderNotificationsLevel_Value = 0d;
                    }

                }
            }
        }

        /// <summary>
        /// Forwards 1 to the slider setter when checked; the flow is the same as for
        /// radSettingsOff_Checked.
        /// </summary>
        private bool _radSettingsHigh_Checked;
        public bool radSettingsHigh_Checked
        {
            get { return _radSettingsHigh_Checked; }
            set
            {
                if (value != _radSettingsHigh_Checked)
                {
                    if (value)
                    {
                        this.sliderNotificationsLevel_Value = 1d;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards 2 to the slider setter when checked.
        /// </summary>
        private bool _radSettingsAll_Checked;
        public bool radSettingsAll_Checked
        {
            get { return _radSettingsAll_Checked; }
            set
            {
                if (value != _radSettingsAll_Checked)
                {
                    if (value)
                    {
                        this.sliderNotificationsLevel_Value = 2d;
                    }
                }
            }
        }


        #endregion

        public NotificationsSettingsVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
        }

        /// <summary>
        /// Explicit implementation with an empty body; nothing is released.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// Writes the backing field directly instead of using the setter, so loading neither goes
        /// through authorization nor saves the value back.
        /// </summary>
        public override void PrepareToShow()
        {

            _sliderNotificationsLevel_Value = GetNotificationLevelDA();
            ChangeVisibleLabel(_sliderNotificationsLevel_Value);
            NotifyPropertyChanged("sliderNotificationsLevel_Value");
        }


        /// <summary>
        /// Returns the level as 0, 1 or 2. A null packet throws. An empty stored value disables the
        /// slider and returns 0. Otherwise the string is mapped by GlobalSliderVarToSliderVal.
        /// </summary>
        private double GetNotificationLevelDA()
        {
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            if (featuresDataAccess == null)
            {
                this.sliderNotificationsLevel_IsEnabled = false;
                return 0;
            }

            NotificationsLevelPacket packet = featuresDataAccess.GetPolicies<NotificationsLevelPacket>(Jalvivik.ObjectModule.Net.FeatureType.ProductSuiteFeature, Jalvivik.ObjectModule.Protocol.ControlCenter.SubTypeNotificationsSetting);

            if (packet == null)
            {
                throw new Exception("FeaturesDataAccess.GetPolicies returned null");
            }
            String SliderValue = packet.GetValue(Jalvivik.ObjectModule.Protocol.ControlCenter.NotificationLevel, "");
            if (string.IsNullOrEmpty(SliderValue))
            {
                this.sliderNotificationsLevel_IsEnabled = false;
                return 0;
            }

            return GlobalSliderVarToSliderVal(SliderValue);
        }

        /// <summary>
        /// Each flag is true only for an exact match, so a value outside 0, 1 and 2, such as the
        /// initial -1, leaves all labels and radios off. The radio fields are written directly and
        /// then announced, bypassing their setters, which would otherwise route back into the
        /// slider setter.
        /// </summary>
        private void ChangeVisibleLabel(double val)
        {
            lblOff_Visible = (val == 0d);//off
            lblHigh_Visible = (val == 1d);//high
            lblAll_Visible = (val == 2d);//all

            //סטאטוס של radio buttons:
            _radSettingsOff_Checked = (val == 0d);//off
            NotifyPropertyChanged("radSettingsOff_Checked");
            _radSettingsHigh_Checked = (val == 1d);//high
            NotifyPropertyChanged("radSettingsHigh_Checked");
            _radSettingsAll_Checked = (val == 2d);//all
            NotifyPropertyChanged("radSettingsAll_Checked");
        }

        /// <summary>
        /// Sends a new packet carrying only the slider mode string, so slider 2 is stored as "all";
        /// nothing is read first.
        /// </summary>
        private void SetNotificationLevelDA()
        {
            FeaturesDataAccess featuresDataAccess = new FeaturesDataAccess();
            if (featuresDataAccess == null)
            {
                return;
            }

            NotificationsLevelPacket packet = new NotificationsLevelPacket();
            packet.SliderMode = SliderValToGlobalSliderVar(_sliderNotificationsLevel_Value);

            featuresDataAccess.SetPolicies(Jalvivik.ObjectModule.Net.FeatureType.ProductSuiteFeature, packet);
        }
        /// <summary>
        /// Unknown strings fall back to 0, the same as "off".
        /// </summary>
        private static double GlobalSliderVarToSliderVal(string gvar)
        {
            switch (gvar)
            {
                case "off": return 0d;
                case "high": return 1d;
                case "all": return 2d;
                default: return 0d;
            }
        }

        /// <summary>
        /// Only exact matches map; a value such as 1.5 falls to the default and is stored as "off".
        /// </summary>
        private static string SliderValToGlobalSliderVar(double val)
        {
            switch (val)
            {
                case 0d: return "off";
                case 1d: return "high";
                case 2d: return "all";
                default: return "off";
            }
        }
    }
}
