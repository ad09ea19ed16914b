/*
 * Runs a tune-up install through the setup hooks by delegating each one to the matching base
 * helper in install mode. After each helper, the hook copies the result's ErrorCode into
 * _lastErrorCode, so the field holds the code of the latest hook that recorded one. In quiet
 * setup, the hook also hides the reboot button before logging and returning. OnCheckSpecialCases
 * is the exception: it returns the generic language result set and leaves _lastErrorCode alone.
 */
using System;
using System.Collections.Generic;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Setup;

namespace Jalvivik.Setup.SetupFeatures
{
    /// <summary>
    /// Install-mode setup step; its hooks read the object returned by Clone in the constructor
    /// rather than the instance the caller passed in.
    /// </summary>
    public class TuneupInstaller : BaseSetup
    {
        #region CTor

        public TuneupInstaller(SetupProperties setupProperties)
        {
            _setupProperties = setupProperties.Clone();
        }

        #endregion CTor

        #region ISetup Implements

        /// <summary>
        /// _onStart runs with SetupType.Install. The quiet-setup rule that hides the reboot button
        /// is applied here and repeated in every later hook except OnCheckSpecialCases.
        /// </summary>
        public override SetupResult OnStart(string[] args, out SetupAssests setupAssests)
        {
            var setupResult = _onStart(SetupType.Install, args, out setupAssests);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("OnStart - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }

        public override Dictionary<string, SetupResult> OnCheckSpecialCases()
        {
            Logger.Instance.Trace("OnCheckSpecialCases - Invoked.");
            return _getSetupResults(_setupProperties.Lang);
        }

        /// <summary>
        /// Every entry's ErrorCode is written in turn, so _lastErrorCode ends with the code of the
        /// last entry enumerated and is unchanged when the dictionary is empty; the quiet-setup
        /// rule applies to each entry.
        /// </summary>
        public override Dictionary<string, SetupResult> OnCheckPreRequisites()
        {
            var setupResults = _onSuiteCheckPreRequisites();
            foreach (var result in setupResults)
            {
                _lastErrorCode = result.Value.ErrorCode;
                if (SetupArgs.IsQuietSetup(_args))
                {
                    result.Value.ShowRebootButton = false;
                }
            }
            Logger.Instance.Trace(String.Format("OnCheckPreRequisites - LastErrorCode:{0}", this._lastErrorCode));
            return setupResults;
        }

        public override SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType)
        {
            // The out values are set first and then overwritten by _onCheckCompetitors, which
            // supplies the data and installed type handed back to the caller.
            data = null;
            installedType = InstalledType.None;
            var setupResult = _onCheckCompetitors(CallBack, out data, out installedType);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("OnCheckCompetitors - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }

        public override SetupResult OnUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack)
        {
            var setupResult = _onUninstallCompetitors(data, CallBack);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("OnUninstallCompetitors - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }

        public override SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            var setupResult = _onCheckNewerVersion(CallBack);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("OnCheckNewerVersion - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }

        /// <summary>
        /// The install itself is done by _onPerformInstallAction; this wrapper only adds error-code
        /// tracking, the quiet-setup rule and a log line.
        /// </summary>
        public override SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack)
        {
            var setupResult = _onPerformInstallAction(CallBack);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("OnPerformAction - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }

        public override SetupResult OnComplete(bool rebootingNow, bool launchApp)
        {
            // With quiet setup, the reboot button is hidden here regardless of rebootingNow.
            var setupResult = _onComplete(rebootingNow, launchApp);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("OnComplete - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }

        public override SetupResult onRequestContinuesSetup(bool install)
        {
            // The install flag passes straight to the base helper; the result then gets the same
            // error-code and quiet-setup handling as the other hooks.
            var setupResult = _onRequestContinuesSetup(install);
            _lastErrorCode = setupResult.ErrorCode;
            if (SetupArgs.IsQuietSetup(_args))
            {
                setupResult.ShowRebootButton = false;
            }
            Logger.Instance.Trace(String.Format("onRequestContinuesSetup - LastErrorCode:{0}", this._lastErrorCode));
            return setupResult;
        }
        #endregion ISetup Implements
    }
}
