/*
 * Holds the text, logo path, progress state and close command that an installer's main window
 * binds to, and raises PropertyChanged whenever one of these values actually changes. Callers push
 * state in through ApplyAssets for branding, ShowProgress for each setup callback, ShowError for
 * failures and ShowExisting for plain messages, and each of these only assigns the bound
 * properties. Closing goes through CloseExecute, which passes the request to the shared
 * InteractivityVM instance.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Jalvivik.WebInstaller.VM
{
    public class MainWindowVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as "Working"; this class also sets it to "Success", "Failure" or "SeekingSmall".
        /// </summary>
        private string _progress_status = "Working";
        public string lblProgressTitle
        {
            get { return this._lblProgressTitle; }
            set
            {
                // Strings are compared by value, so assigning the same text again raises no event;
                // every property here follows this pattern.
                if (value != this._lblProgressTitle)
                {
                    this._lblProgressTitle = value;
                    NotifyPropertyChanged("lblProgressTitle");
                }
            }
        }
       
        public string txtDisplayMsg_Text
        {
            get { return this._txtDisplayMsg_Text; }
            set
            {
                if (value != this._txtDisplayMsg_Text)
                {
                    this._txtDisplayMsg_Text = value;
                    NotifyPropertyChanged("txtDisplayMsg_Text");
                }
            }
        }

        public string progress_status
        {
            get { return this._progress_status; }
            set
            {
                if (value != this._progress_status)
                {
                    this._progress_status = value;
                    NotifyPropertyChanged("progress_status");
                }
            }
        }


        public string progress_text
        {
            get { return this._progress_text; }
            set
            {
                if (value != this._progress_text)
                {
                    this._progress_text = value;
                    NotifyPropertyChanged("progress_text");
                }
            }
        }
        /// <summary>
        /// Kept as text so a binding can show it directly; ShowProgress sets it to "0" when the
        /// callback carries no progress.
        /// </summary>
        public string progress_percentage
        {
            get { return this._progress_percentage; }
            set
            {
                if (value != this._progress_percentage)
                {
                    this._progress_percentage = value;
                    NotifyPropertyChanged("progress_percentage");
                }
            }
        }
        public string lblTitle_Text
        {
            get { return this._lblTitle_Text; }
            set
            {
                if (value != this._lblTitle_Text)
                {
                    this._lblTitle_Text = value;
                    NotifyPropertyChanged("lblTitle_Text");
                }
            }
        }
        public string imgCompanyLogo_Source
        {
            get { return this._imgCompanyLogo_Source; }
            set
            {
                if (value != this._imgCompanyLogo_Source)
                {
                    this._imgCompanyLogo_Source = value;
                    NotifyPropertyChanged("imgCompanyLogo_Source");
                }
            }
        }

        /// <summary>
        /// The getter is read-only, and the command is created once in the constructor and is never
        /// replaced.
        /// </summary>
        public ICommand btnClose_Click { get { return this._btnClose_Click; } }

        private string _txtDisplayMsg_Text = "Display Message";
        private string _lblProgressTitle = "Progress Title";
        private string _progress_text;
        private string _progress_percentage;
        private string _lblTitle_Text;
        private string _imgCompanyLogo_Source;
        private readonly ICommand _btnClose_Click;

        public MainWindowVM()
        {
            // The command is handed this view model when it is built.
            this._btnClose_Click = new MainWindowCloseCommand(this);
        }

        internal void CloseExecute()
        {
            InteractivityVM.Instance.CloseRequest_MainWindow();
        }


        public void ApplyAssets(string header, string logo)
        {
            this.lblTitle_Text = header;
            this.imgCompanyLogo_Source = logo;
        }

        public void ShowError(string title, string errorMessage)
        {
            this.lblProgressTitle = title;
            this.txtDisplayMsg_Text = errorMessage;
            // Only the status changes to "Failure"; the percentage and progress text keep whatever
            // values they last had.
            this.progress_status = "Failure";
        }

        public void ShowProgress(Jalvivik.WebInstaller.setup.Net.SetupCallBackItem callback)
        {
            // A null or empty progress value is shown as "0", so the percentage is never blank.
            this.progress_percentage = string.IsNullOrEmpty(callback.Progress) ? "0" : callback.Progress;
            // DAStatusToUIStatus returns "Working", so the last branch below decides the state.
            var status= DAStatusToUIStatus();
            if (status=="Failed") {
                progress_status = "Failure";
                this.progress_text = "";
            } else if(status=="Succeeded") {
                progress_status = "Success";
                this.progress_text = "";
            } else {
                // For example, Progress "40" gives "Working" and "40%", "100" gives "Success" and
                // "100%", and exactly "0" gives "SeekingSmall" with no percentage text.
                if(callback.Progress != "0")
                {
                    this.progress_status = callback.Progress == "100" ? "Success" : "Working";
                    this.progress_text = this.progress_percentage + "%";
                } else
                {
                    this.progress_status = "SeekingSmall";
                    this.progress_text = "";
                }
            }
            

            // The message and title come from the callback after the state is set, and they
            // replace whatever ShowError or ShowExisting last wrote.
            this.txtDisplayMsg_Text = callback.DisMsg;
            this.lblProgressTitle = callback.DisTitle;

        }

        /// <summary>
        /// Unlike ShowError, this leaves the progress state and percentage as they are.
        /// </summary>
        public void ShowExisting(string title, string msg)
        {
            this.lblProgressTitle = title;
            this.txtDisplayMsg_Text = msg;
        }
        private string DAStatusToUIStatus()
        {
            return "Working";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName = "")
        {
            // Raising is skipped when no handler is attached; by the INotifyPropertyChanged
            // convention, an empty name tells listeners that all properties changed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }


}
