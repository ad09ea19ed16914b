/*
 * View model for a login page shown in an embedded browser. ShowLogin loads a stored message by id
 * and exposes its content as the page address and its token as an Authorization header line. While
 * the browser navigates, UrlResult looks for an AUTH_PORTAL_LOGIN_RESULT query value. UserAborted
 * and NavigationFailed write 499, 408 or 503 when no result arrived. All three write through
 * MessagesDataAccess.SetMessageResult under the id that ShowLogin kept, so ShowLogin must run
 * first, and the shared _messageSent flag lets only the first outcome be written.
 */
using System.ComponentModel;
using System.Windows;
using System.Xml.Serialization;
using System;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.Messanger.DA;
using Jalvivik.Common;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Diagnostics.Eventing.Reader;
using Jalvivik.ObjectModule.Views.WPF;
using Jalvivik.ObjectModule;
using Jalvivik.Messanger.WPF;
using System.Security.Policy;
using System.Web;

namespace Jalvivik.Messanger.VM
{
    public class LoginVM : INotifyPropertyChanged
    {
        private string _lblHeader_Text;
        public string lblHeader_Text
        {
            get { return _lblHeader_Text; }
            set
            {
                if (value != _lblHeader_Text)
                {
                    _lblHeader_Text = value;
                    NotifyPropertyChanged("lblHeader_Text");
                }
            }
        }

        private string _url;
        public string Url
        {
            get { return _url; }
            set
            {
                if (value != _url)
                {
                    _url = value;
                    NotifyPropertyChanged("Url");
                }
            }
        }

        private string _authToken;
        public string AuthToken
        {
            get { return _authToken; }
            set
            {
                if (value != _authToken)
                {
                    _authToken = value;
                    NotifyPropertyChanged("AuthToken");
                }
            }
        }

        /// <summary>
        /// Set only by Timeout; it makes UserAborted log and write a timeout with 408 instead of an
        /// abort with 499.
        /// </summary>
        private bool _timedOut;

        public event EventHandler CloseWindowRequest;
        /// <summary>
        /// Sets _timedOut before raising CloseWindowRequest, so a UserAborted call made while the
        /// window closes already sees the timeout. The event is raised with a null sender and null
        /// arguments.
        /// </summary>
        internal void Timeout()
        {
            _timedOut = true;
            CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Message id from the last ShowLogin; every result write is keyed by it.
        /// </summary>
        private string _msgId;
        public void ShowLogin(string messageId, string title)
        {
            lblHeader_Text = title;
            _msgId = messageId;
            MessagesDataAccess db = new MessagesDataAccess();
            InProductMessage m = db.GetMessage(messageId);
            Url = m.Content;
            // The prefix is added even when the token is empty or null, which leaves just
            // "Authorization: Bearer ".
            AuthToken = "Authorization: Bearer " + m.AuthToken;
            // A failure while serializing or tracing is swallowed so that logging cannot stop the
            // login page from showing. Every occurrence of the token in the serialized text is
            // replaced by *** before it is traced.
            try
            {
                Logger.Instance.Trace("Showing login page");
                string msg = NewtonsoftHelper.SerializesObject(m);
                if (!string.IsNullOrEmpty(m.AuthToken))
                    msg = msg.Replace(m.AuthToken, "***");
                Logger.Instance.Trace(msg);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Shared by UrlResult, UserAborted and NavigationFailed: the first of them to write a
        /// result sets it, and later calls only trace.
        /// </summary>
        private bool _messageSent = false;

        /// <summary>
        /// Returns true whenever the query holds the result key, even when nothing is written
        /// because a result was already sent or the value is not an integer. For example,
        /// ?AUTH_PORTAL_LOGIN_RESULT=200 writes result 200 with the path and query as its text,
        /// while =abc returns true and writes nothing.
        /// </summary>
        public bool UrlResult(Uri url)
        {
            Logger.Instance.Trace("Checking for result token: " + url.PathAndQuery);
            if (url.Query.Contains("AUTH_PORTAL_LOGIN_RESULT"))
            {
                NameValueCollection qs = HttpUtility.ParseQueryString(url.Query);
                string authResult = qs["AUTH_PORTAL_LOGIN_RESULT"];
                Logger.Instance.Trace("Result token found: AUTH_PORTAL_LOGIN_RESULT=" + authResult);
                MessagesDataAccess db = new MessagesDataAccess();
                int resultCode;
                if (!_messageSent && Int32.TryParse(authResult, out resultCode))
                {
                    Logger.Instance.Trace("Result token will be sent");
                    _messageSent = true;
                    Jalvivik.ObjectModule.Net.MessageResult r = new Jalvivik.ObjectModule.Net.MessageResult()
                    {
                        result = resultCode,
                        resultStr = url.PathAndQuery
                    };
                    db.SetMessageResult(_msgId, r);
                }
                return true;
            }

            Logger.Instance.Trace("No result token");
            return false;
        }

        public void UserAborted()
        {
            Logger.Instance.Trace(_timedOut ? "Messenger timed out." : "User aborted login");
            MessagesDataAccess db = new MessagesDataAccess();
            // An earlier written result wins, so an abort after a portal result is only traced.
            if (!_messageSent)
            {
                Logger.Instance.Trace(_timedOut ? "Will send timeout - 408" : "Will send result aborted - 499");
                _messageSent = true;
                Jalvivik.ObjectModule.Net.MessageResult r = new Jalvivik.ObjectModule.Net.MessageResult()
                {
                    result = _timedOut ? 408 : 499,
                    resultStr = null
                };
                db.SetMessageResult(_msgId, r);
            }
        }

        public void NavigationFailed()
        {
            Logger.Instance.Error("Navigation to the login portal failed completely.", false);
            MessagesDataAccess db = new MessagesDataAccess();
            // As in UserAborted, the 503 is written only if no other outcome was written first.
            if (!_messageSent)
            {
                Logger.Instance.Error("Will send result unavailable - 503", false);
                _messageSent = true;
                Jalvivik.ObjectModule.Net.MessageResult r = new Jalvivik.ObjectModule.Net.MessageResult()
                {
                    result = 503,
                    resultStr = null
                };
                db.SetMessageResult(_msgId, r);
            }
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name, the default, tells WPF bindings that all properties may have changed.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName = "")
        {
           if (PropertyChanged != null)
              PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
         }
        #endregion

    }
}
