/*
 * Holds the display state of one device for a WPF view as strings, flags and command objects the
 * view binds to. The profile image, name, installed products and version properties, plus
 * MarkForDelete, raise PropertyChanged through NotifyPropertyChanged only when their value
 * changes. The other auto-properties raise no notification. Two static helpers turn raw data into
 * display values: one maps a device status to DeviceSecuredStatus, and one prefixes a build number
 * with "v". Clone builds a copy that shares its command objects and inner report dictionaries with
 * the source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Input;
using System.Resources;
using System.Windows.Resources;

namespace Jalvivik.ManagementConsole.VM
{
    public class DeviceModel : INotifyPropertyChanged
    {
        public string ID { get; set; }

        /// <summary>
        /// Raises PropertyChanged for the given name; the default empty name is the WPF convention
        /// for saying every property may have changed. Nothing is raised when no handler is
        /// attached.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName="")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private string _imgProfileImage_Source;
        public string imgProfileImage_Source
        {
            get { return _imgProfileImage_Source; }
            set
            {
                // Comparing first means assigning the same text raises no notification; string !=
                // compares contents, so a new but equal string is also ignored.
                if (value != _imgProfileImage_Source)
                {
                    _imgProfileImage_Source = value;
                    NotifyPropertyChanged("imgProfileImage_Source");
                }
            }
        }

        private string _lblDeviceName_Text;
        public string lblDeviceName_Text
        {
            get { return _lblDeviceName_Text; }
            set
            {
                if (value != _lblDeviceName_Text)
                {
                    _lblDeviceName_Text = value;
                    NotifyPropertyChanged("lblDeviceName_Text");
                }
            }
        }

        private string _lblInstalledProducts_Text;
        public string lblInstalledProducts_Text
        {
            get { return _lblInstalledProducts_Text; }
            set
            {
                if (value != _lblInstalledProducts_Text)
                {
                    _lblInstalledProducts_Text = value;
                    NotifyPropertyChanged("lblInstalledProducts_Text");
                }
            }
        }

        private string _lblVersion_Text;
        public string lblVersion_Text
        {
            get { return _lblVersion_Text; }
            set
            {
                if (value != _lblVersion_Text)
                {
                    _lblVersion_Text = value;
                    NotifyPropertyChanged("lblVersion_Text");
                }
            }
        }

        public DeviceSecuredStatus SecuredStatus { get; set; }

        /// <summary>
        /// Keyed by suite, then by feature type; being a public field rather than a property,
        /// assigning it raises no notification.
        /// </summary>
        public Dictionary<DeviceSuite, Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>> DeviceReport;

        public bool IsDeletable { get; set; }

        public bool BlinkStatusIndicator { get; set; }

        public bool Editable { get; set; }

        /// <summary>
        /// Protected gives Secured and NotProtected gives Unsecured, while NotSet and any other
        /// value give Unknown.
        /// </summary>
        public static DeviceSecuredStatus StatusFromDA(ObjectModule.Devices.Status stat)
        {
            switch (stat)
            {
                case ObjectModule.Devices.Status.Protected:
                    return DeviceSecuredStatus.Secured;
                case ObjectModule.Devices.Status.NotProtected:
                    return DeviceSecuredStatus.Unsecured;
                case ObjectModule.Devices.Status.NotSet:
                    return DeviceSecuredStatus.Unknown;
                default:
                    return DeviceSecuredStatus.Unknown;
            }
        }

        public string lblDeviceType_Text { get; set; }        

        public bool IsEditing { get; set; }        

        public bool IsAdding { get; set; }        

        public bool IsEmpty { get; set; }        

        public bool IsViewing { get; set; }

        private bool _MarkForDelete;
        public  bool MarkForDelete 
        {
            get { return _MarkForDelete; }
            set
            {
                if (value != _MarkForDelete)
                {
                    _MarkForDelete = value;
                    NotifyPropertyChanged("MarkForDelete");
                }
            }
        }

        public ICommand btnEdit_Click { get; set; }        

        public ICommand btnMarkForDelete_Click { get; set; }        

        public ICommand btnDelete_Click { get; set; }        

        public ICommand btnDeleteCancel_Click { get; set; }               

        /// <summary>
        /// Copies only the members listed into a fresh model; lblInstalledProducts_Text,
        /// lblVersion_Text, MarkForDelete and BlinkStatusIndicator are not assigned and start at
        /// their defaults, and the copy has no PropertyChanged subscribers. DeviceReport gets a new
        /// outer dictionary holding the same inner dictionaries, so adding a suite to the copy
        /// leaves the source alone, but editing an inner dictionary affects both.
        /// </summary>
        public DeviceModel Clone()
        {
            return new DeviceModel()
            {
                ID = this.ID,
                btnEdit_Click = btnEdit_Click,
                btnDelete_Click = btnDelete_Click,
                btnDeleteCancel_Click = btnDeleteCancel_Click,
                btnMarkForDelete_Click = btnMarkForDelete_Click,
                imgProfileImage_Source = imgProfileImage_Source,
                IsAdding = IsAdding,
                IsEditing = IsEditing,
                IsEmpty = IsEmpty,
                IsViewing = IsViewing,
                lblDeviceName_Text = lblDeviceName_Text,
                lblDeviceType_Text = lblDeviceType_Text,
                SecuredStatus = SecuredStatus,
                IsDeletable = IsDeletable,
                Editable = Editable,
                DeviceReport = this.DeviceReport == null ? null : new Dictionary<DeviceSuite, Dictionary<FeatureTypeBaseClass, FeatureOverviewReport>>(this.DeviceReport),
            };
        }

        /// <summary>
        /// Builds the version label: "1234" gives "v1234", while null or an empty string gives an
        /// empty string rather than a bare "v".
        /// </summary>
        public static string GetVersionFromBuildNumber(string buildNumber)
        {
            if (string.IsNullOrEmpty(buildNumber))
            {
                return string.Empty;
            }
            return "v" + buildNumber;
        }
    }
}
