/*
 * Represents one notification line on the home page, built by FromDA from a
 * ReportLineNotificationCenter. FromDA copies the line's fields, splits its text into the parts
 * before, at and after the highlighted phrase, turns the timestamp into display text, and attaches
 * the dismiss and action commands it is given. Most properties raise a change event only when
 * their value changes, so the view refreshes when a line is updated in place. The static
 * FromDA(ReportSeverity) overload separately maps a severity to an icon status.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Jalvivik.ObjectModule.NotificationCenter;

namespace Jalvivik.ManagementConsole.VM.Home
{
    public class HomePageNotificationModel : BaseModel
    {
        public bool _isPrompt;
        public bool IsPrompt
        {
            get { return _isPrompt; }
            // Like most properties here, the setter raises a change event only when the new value
            // differs from the stored one.
            set { if (value != _isPrompt) { _isPrompt = value; base.NotifyPropertyChanged("IsPrompt"); } }
        }

        private bool _showAction = true;

        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set { if (value != _isRefreshing) { _isRefreshing = value; base.NotifyPropertyChanged("IsRefreshing"); } }
        }
        /// <summary>
        /// Re-read from the CDLPNotifications app setting on every access. A missing or unparsable
        /// value gives false.
        /// </summary>
        public static bool EnableNotifications
        {
            get
            {
                Boolean test;
                if (Boolean.TryParse(ConfigurationManager.AppSettings["CDLPNotifications"], out test))
                {
                    return test;
                }
                return false;
            }
        }
        public string ID { get; set; }
        private string _title;
        public string Title
        {
            get { return _title; }
            set { if (value != _title) { _title = value; base.NotifyPropertyChanged("Title"); } }
        }
        public string SubTitle { get; set; }

        private string _textPre;
        public string TextPre
        {
            get { return _textPre; }
            set { if (value != _textPre) { _textPre = value; base.NotifyPropertyChanged("TextPre"); } }
        }
        private string _textHighlighted;
        public string TextHighlighted
        {
            get { return _textHighlighted; }
            set { if (value != _textHighlighted) { _textHighlighted = value; base.NotifyPropertyChanged("TextHighlighted"); } }
        }
        private string _textPost;
        public string TextPost
        {
            get { return _textPost; }
            set { if (value != _textPost) { _textPost = value; base.NotifyPropertyChanged("TextPost"); } }
        }
        private string _promptText;
        public string PromptText
        {
            get { return _promptText; }
            set { if (value != _promptText) { _promptText = value; base.NotifyPropertyChanged("PromptText"); } }
        }
        private string _actionText;
        public string ActionText
        {
            get { return _actionText; }
            // Also raises ActionText_t, because that property is derived from this one and its
            // bindings would otherwise keep the old text.
            set { if (value != _actionText) { _actionText = value; base.NotifyPropertyChanged("ActionText"); base.NotifyPropertyChanged("ActionText_t"); } }
        }
        public string ActionText_t
        {
            // Passes a limit of 30 to the shared truncation helper, while the full text stays in
            // ActionText.
            get { return Utils.GetTruncatedMessageString(ActionText, 30); }
        }
        public string ButtonAction { get; set; }

        public bool ShowAction
        {
            get { return _showAction; }
            set { if (value != _showAction) { _showAction = value; base.NotifyPropertyChanged("ShowAction"); } }
        }
        public string PrivateData
        {
            get; set;
        }
        /// <summary>
        /// Keeps the source line as received, alongside the fields copied out of it.
        /// </summary>
        public ReportLineNotificationCenter Data { get; set; }

        private string _timeDesc;
        public string TimeDesc
        {
            get { return _timeDesc; }
            set { if (value != _timeDesc) { _timeDesc = value; base.NotifyPropertyChanged("TimeDesc"); } }
        }
        // For future usage
        public string Severity { get; set; }

        private string _status;
        public string Status
        {
            get { return _status; }
            set { if (value != _status) { _status = value; base.NotifyPropertyChanged("Status"); } }
        }
        /// <summary>
        /// Read by HomePageMessageModel.CanDismissAll to decide whether dismiss-all is offered.
        /// </summary>
        public bool IsDismissable { get; set; }
        public string ExtraData { get; set; }

        #region Actions

        public ICommand DismissCommand { get; set; }
        public ICommand ActionCommand { get; set; }

        public RemediationCommand RemediationCommand { get; set; }
        public FeatureType Feature { get; set; }

        /// <summary>
        /// Returns false for every instance as written.
        /// </summary>
        public bool IsRefAction
        {
            get { return false; }
        }
        /// <summary>
        /// EnableAction and DismissOnAction both start true. FromDA overwrites DismissOnAction with
        /// the line's OnButtonClickDismissNotification.
        /// </summary>
        private bool _enableAction = true;
        public bool EnableAction
        {
            get
            {
                return _enableAction;
            }
            set
            {
                if (value != _enableAction)
                {
                    _enableAction = value;
                    NotifyPropertyChanged(nameof(EnableAction));
                }
            }
        }

        private bool _dismissOnAction = true;
        public bool DismissOnAction
        {
            get
            {
                return _dismissOnAction;
            }
            set
            {
                if (value != _dismissOnAction)
                {
                    _dismissOnAction = value;
                    NotifyPropertyChanged(nameof(DismissOnAction));
                }
            }
        }

        #endregion

        #region help
        /// <summary>
        /// Formats Time according to the line's format. None and any unlisted format give an empty
        /// string, so no time is shown.
        /// </summary>
        private static string TimeToDesc(ReportTimeFormat format, DateTime time)
        {
            switch (format)
            {
                case ReportTimeFormat.DateOnly:
                    return Jalvivik.Common.CommonHelper.DateTimeToDateOnlyDisplayFormat(time);
                case ReportTimeFormat.DateTime:
                    return Jalvivik.Common.CommonHelper.DateTimeToDisplayFormat(time);
                case ReportTimeFormat.None:
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Copies the line field by field, after first splitting its text around the highlighted
        /// part and turning its time into display text. Status holds the severity's enum name from
        /// ToString, not the icon mapping of the FromDA(ReportSeverity) overload. When called from
        /// HomePageMessageModel.FromDA, the dismiss and action commands are the same instances for
        /// every line.
        /// </summary>
        public static HomePageNotificationModel FromDA(ReportLineNotificationCenter data, ICommand dismiss, ICommand action)
        {

            var textParts = BreakdownHighlighted(data.Text, data.HighlightedText);


            HomePageNotificationModel m = new HomePageNotificationModel
            {
                ID = data.ID,
                Title = data.Title,
                SubTitle = data.SubTitle,
                ActionText = data.ButtonName,
                ShowAction = data.ShowButton,
                PrivateData = data.PrivateData,
                ButtonAction = data.ButtonAction,
                TextPre = textParts.Item1,
                TextHighlighted = textParts.Item2,
                TextPost = textParts.Item3,
                TimeDesc = TimeToDesc(data.TimeFormat, data.Time),
                Status = data.Severity.ToString(),
                IsDismissable = data.SupportDismiss,
                DismissCommand = dismiss,
                RemediationCommand = data.RemediationCommand,
                ActionCommand = action,
                Feature = data.FeatureType,
                DismissOnAction = data.OnButtonClickDismissNotification,
                ExtraData = data.ExtraData,
                Data = data,
            };

            return m;
        }

        /// <summary>
        /// Splits text around the first occurrence of highlighted. For example, with text "Scan
        /// found 3 threats today" and highlighted "3 threats", IndexOf gives 11, so the prefix is
        /// "Scan found ". Removing the first 11 + 9 = 20 characters then leaves " today".
        /// </summary>
        private static Tuple<string, string, string> BreakdownHighlighted(string text, string highlighted)
        {
            // With no highlight, or one not found in text, the whole text goes in the first part
            // and the other two parts are null.
            if (string.IsNullOrEmpty(highlighted) || !text.Contains(highlighted))
                return new Tuple<string, string, string>(text, null, null);

            try
            {
                return new Tuple<string, string, string>(
                                    text.Remove(text.IndexOf(highlighted)),
                                    highlighted,
                                    text.Remove(0, text.IndexOf(highlighted) + highlighted.Length));

            }
            catch
            { }

            // Reached only when the split threw, and gives the same result as the no-highlight
            // case.
            return new Tuple<string, string, string>(text, null, null);
        }

        /// <summary>
        /// Maps a severity to an icon. Normal and Low give Check; Medium and MediumPaused give
        /// Warning; High gives Error; Tooltip gives Lightbulb. None, both bullet kinds and any
        /// unlisted value give Circle.
        /// </summary>
        public static HomePageNotificationStatus FromDA(ReportSeverity data)
        {
            switch (data)
            {
                case ReportSeverity.None:
                    return HomePageNotificationStatus.Circle;
                case ReportSeverity.Normal:
                    return HomePageNotificationStatus.Check;
                case ReportSeverity.Low:
                    return HomePageNotificationStatus.Check;
                case ReportSeverity.Medium:
                    return HomePageNotificationStatus.Warning;
                case ReportSeverity.High:
                    return HomePageNotificationStatus.Error;
                case ReportSeverity.Bullet:
                    return HomePageNotificationStatus.Circle;
                case ReportSeverity.BulletIdented:
                    return HomePageNotificationStatus.Circle;
                case ReportSeverity.Tooltip:
                    return HomePageNotificationStatus.Lightbulb;
                case ReportSeverity.MediumPaused:
                    return HomePageNotificationStatus.Warning;
                default:
                    return HomePageNotificationStatus.Circle;
            }
        }

        #endregion
    }
}
