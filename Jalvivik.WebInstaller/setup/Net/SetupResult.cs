using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System;

namespace Jalvivik.WebInstaller.setup.Net
{
    public class SetupResult
    {
        private bool _success;
        private string _errorTitle;
        private string _errorMsg;

        /// <summary>
        /// A new result counts as success; the error title defaults to the company name resource,
        /// so a failure that sets only ErrorMsg still has a title.
        /// </summary>
        public SetupResult()
        {
            _success = true;
            ErrorTitle = ResourceMgr.Instance.GetValue("JID_CompanyName");
            _errorMsg = string.Empty;
        }

        /// <summary>
        /// Builds a failure from an exception by putting its message into the JID_ErrorException
        /// format string from the resources; the default title is kept.
        /// </summary>
        public static SetupResult onInternalError(Exception e)
        {
            return new SetupResult
            {
                Success = false,

                ErrorMsg = string.Format(ResourceMgr.Instance.GetValue("JID_ErrorException"), e.Message)
            };
        }

        public bool Success
        {
            get => _success;
            set => _success = value;
        }

        public string ErrorMsg
        {
            get => _errorMsg;
            set => _errorMsg = value;
        }

        public string ErrorTitle
        {
            get => _errorTitle;
            set => _errorTitle = value;
        }

        /// <summary>
        /// A success is logged at trace level and a failure at error level; the title is not
        /// written to the log.
        /// </summary>
        public void LogIT()
        {
            if (_success)
            {
                Logger.Instance.Trace($"SetupResult: {_success}, {_errorMsg}");
            }
            else
            {
                Logger.Instance.Error($"SetupResult: {_success}, {_errorMsg}", false);
            }
        }
    }
}
