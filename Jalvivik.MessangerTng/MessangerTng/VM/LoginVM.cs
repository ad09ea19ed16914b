/*
 * View model for a login window that shows one in-product message and reports a single result code
 * for it. ShowLogin must run first: it stores the message id and exposes the title, the portal URL
 * and the bearer token for binding. UrlResult, UserAborted and NavigationFailed then send the
 * outcome through MessagesDataAccess. They share the _messageSent flag, so whichever reports first
 * decides the result. Timeout marks the session as timed out before asking the view to close, so a
 * later UserAborted reports 408 instead of 499.
 */
namespace Jalvivik.MessangerTng.VM {
    using Jalvivik.Common;
    using Jalvivik.Messanger.DA;
    using Jalvivik.ObjectModule.Messages;
    using Jalvivik.ObjectModule.Net;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web;

    public class LoginVM : INotifyPropertyChanged {
        private string _lblHeader_Text;
        private string _url;
        private Dictionary<string, string> _additionalHeaders;
        private string _authToken;
        /// <summary>
        /// Set by ShowLogin and used by every later result report, so reports made before ShowLogin
        /// carry a null id.
        /// </summary>
        private string _msgId;
        /// <summary>
        /// Only ever set to true in this class, so each instance reports at most one result.
        /// </summary>
        private bool _messageSent;
        private bool _timedOut;

        public string lblHeader_Text {
            get => _lblHeader_Text;
            set {
                if (value != _lblHeader_Text) {
                    _lblHeader_Text = value;
                    NotifyPropertyChanged("lblHeader_Text");
                }
            }
        }

        public string Url {
            get => _url;
            set {
                if (value != _url) {
                    _url = value;
                    NotifyPropertyChanged("Url");
                }
            }
        }

        /// <summary>
        /// Holds a whole header line, e.g. token "abc" gives "Authorization: Bearer abc", while
        /// AdditionalHeaders keeps the name and the value "Bearer abc" apart.
        /// </summary>
        public string AuthToken {
            get => _authToken;
            set {
                if (value != _authToken) {
                    _authToken = value;
                    NotifyPropertyChanged("AuthToken");
                }
            }
        }

        public Dictionary<string, string> AdditionalHeaders {
            get => _additionalHeaders;
            set {
                // Compares references, so changing the contents of the same dictionary raises no
                // notification.
                if (value != _additionalHeaders) {
                    _additionalHeaders = value;
                    NotifyPropertyChanged("AdditionalHeaders");
                }
            }
        }

        public event EventHandler CloseWindowRequest;

        /// <summary>
        /// The flag is set before the event fires, so a close handler that calls UserAborted
        /// already sees the timeout. The sender and the event args are both null.
        /// </summary>
        internal void Timeout() {
            _timedOut = true;
            CloseWindowRequest?.Invoke(null, null);
        }

        public void ShowLogin(InProductMessage ipm, string title) {
            this.lblHeader_Text = title;

            _msgId = ipm.MessageId;
            this.Url = ipm.Content;

            this.AuthToken = "Authorization: Bearer " + ipm.AuthToken;

            this._additionalHeaders = new Dictionary<string, string> {
                { "Authorization", "Bearer " + ipm.AuthToken}
            };
            // Logging errors are swallowed, so the message state already set above is kept.
            try {
                Logger.Instance.Trace("Showing login page");
                Logger.Instance.Trace("Message id: " + ipm.MessageId);
            }
            catch {
                //do nothing
            }
        }

        public bool UrlResult(Uri url) {
            Logger.Instance.Trace("Checking for result token: " + url.PathAndQuery);
            // A plain substring test, so a longer parameter name that contains this text also
            // matches. Get then returns null, TryParse fails and nothing is sent, yet the method
            // still returns true.
            if (url.Query.Contains("AUTH_PORTAL_LOGIN_RESULT")) {

                string result = HttpUtility.ParseQueryString(url.Query).Get("AUTH_PORTAL_LOGIN_RESULT");
                Logger.Instance.Trace($"Result token found: AUTH_PORTAL_LOGIN_RESULT={result}");
                var da = new MessagesDataAccess();

                // Only the first of UrlResult, UserAborted and NavigationFailed reports a result
                // for this message; later calls only log.
                // A result that is not a number is not reported here, so the abort on closing
                // still reports one.
                int resultCode;
                // For example, "?AUTH_PORTAL_LOGIN_RESULT=200" sends 200 together with the full
                // path and query.
                if (!_messageSent && int.TryParse(result, out resultCode)) {
                    Logger.Instance.Trace($"Result token will be sent");
                    _messageSent = true;
                    da.SetMessageResult(_msgId, new MessageResult { result = resultCode, resultStr = url.PathAndQuery });
                }
                return true;
            }
            Logger.Instance.Trace($"No result token");
            return false;
        }

        /// <summary>
        /// Reports 408 after Timeout and 499 otherwise, with no result string.
        /// </summary>
        public void UserAborted() {

            Logger.Instance.Trace(_timedOut ? "Messenger timed out." : "User aborted login");

            var da = new MessagesDataAccess();

            if (!_messageSent) {
                Logger.Instance.Trace(_timedOut ? "Will send timeout - 408" : "Will send result aborted - 499");
                _messageSent = true;
                da.SetMessageResult(_msgId, new MessageResult { result = _timedOut ? 408 : 499, resultStr = null });
            }

        }

        /// <summary>
        /// Reports 503 unless a result was already sent; the error is logged either way.
        /// </summary>
        public void NavigationFailed() {

            Logger.Instance.Error("Navigation to the login portal failed completely.", false);

            var da = new MessagesDataAccess();

            if (!_messageSent) {
                Logger.Instance.Error("Will send result unavailable - 503", false);
                _messageSent = true;
                da.SetMessageResult(_msgId, new MessageResult { result = 503, resultStr = null });
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
