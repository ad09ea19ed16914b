/*
 * Wraps each install-time stage of BaseSetup for this feature. Every stage override calls the
 * matching underscore-prefixed base helper and copies the result's ErrorCode into the shared
 * _lastErrorCode field. It clears ShowRebootButton when the arguments mark a quiet setup, and
 * traces the code before returning the result. The caller decides the order of the stages; each
 * override only adjusts the result on its way back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Setup;

namespace Jalvivik.Setup.SetupFeatures
{
    public class BackupInstaller : BaseSetup
    {
        /// <summary>
        /// Stores what Clone returns on the passed properties rather than the caller's reference,
        /// and later stages read it through _setupProperties.
        /// </summary>
        public BackupInstaller(SetupProperties setupProperties)
        {
            this._setupProperties = setupProperties.Clone();
        }
        public override SetupResult OnStart(string[] args, out SetupAssests setupAssests)
        {
            // For this class the setup type passed to the base start is always Install.
            var res = _onStart(SetupType.Install, args, out setupAssests, null);
            this._lastErrorCode = res.ErrorCode;
            // The quiet check reads _args only after _onStart has run. In quiet mode the result
            // never offers a reboot button, as in every stage below.
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"OnStart - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override Dictionary<string, SetupResult> OnCheckSpecialCases()
        {
            Logger.Instance.Trace($"OnCheckSpecialCases - Invoked.");
            // Special-case results come straight from the base helper for the stored language, and
            // _lastErrorCode is left untouched here.
            return this._getSetupResults(this._setupProperties.Lang);
        }

        public override Dictionary<string, SetupResult> OnCheckPreRequisites()
        {
            var res = this._onSuiteCheckPreRequisites();
            // _lastErrorCode is overwritten for each entry, so after the loop it holds the code of
            // the last entry enumerated. An empty dictionary leaves the previous value in place,
            // and in quiet mode each entry's reboot button is hidden on its own.
            foreach (var keyValuePair in res)
            {
                this._lastErrorCode = keyValuePair.Value.ErrorCode;
                if (SetupArgs.IsQuietSetup(this._args))
                {
                    keyValuePair.Value.ShowRebootButton = false;
                }
            }
            Logger.Instance.Trace($"OnCheckPreRequisites - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType)
        {
            data = null;
            installedType = InstalledType.Unknown;
            // The out values from the base helper replace the defaults set just above and reach
            // the caller unchanged.
            var res = this._onCheckCompetitors(CallBack, out data, out installedType);
            this._lastErrorCode = res.ErrorCode;
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"OnCheckCompetitors - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override SetupResult OnUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack)
        {
            // Takes the data list that OnCheckCompetitors filled, then follows the same pattern of
            // recording, hiding and tracing.
            var res = this._onUninstallCompetitors(data, CallBack);
            this._lastErrorCode = res.ErrorCode;
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"OnUninstallCompetitors - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack)
        {
            var res = this._onCheckNewerVersion(CallBack);
            this._lastErrorCode = res.ErrorCode;
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"OnCheckNewerVersion - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack)
        {
            // The install variant of the base action helper does the work, and its error code
            // becomes _lastErrorCode as in the other stages.
            var res = this._onPerformInstallAction(CallBack);
            this._lastErrorCode = res.ErrorCode;
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"OnPerformAction - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override SetupResult OnComplete(bool rebootingNow, bool launchApp)
        {
            // rebootingNow and launchApp pass straight to the base completion helper.
            var res = this._onComplete(rebootingNow, launchApp);
            this._lastErrorCode = res.ErrorCode;
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"OnComplete - LastErrorCode:{this._lastErrorCode}");
            return res;
        }

        public override SetupResult onRequestContinuesSetup(bool install)
        {
            // The install flag is forwarded as given, and the result gets the same quiet-mode and
            // error-code handling.
            var res = this._onRequestContinuesSetup(install);
            this._lastErrorCode = res.ErrorCode;
            if (SetupArgs.IsQuietSetup(this._args))
            {
                res.ShowRebootButton = false;
            }
            Logger.Instance.Trace($"onRequestContinuesSetup - LastErrorCode:{this._lastErrorCode}");
            return res;
        }
    }
}
