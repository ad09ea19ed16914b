/*
 * Declares a disposable contract whose members mostly return a SetupResult or a map of named
 * SetupResult entries, and take an Action<SetupCallBackItem> where progress is reported while work
 * runs.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// The steps of a setup as the setup UI drives them; BaseSetup (the setup engine) implements it.
    /// </summary>
    public interface IBaseSetup : IDisposable
    {
        SetupResult OnStart(string[] args, out SetupAssests setupAssests);
        Dictionary<string, SetupResult> OnCheckPreRequisites();
        Dictionary<string, SetupResult> OnCheckSpecialCases();
        /// <summary>
        /// The found items come back as a List&lt;object&gt;, the same type OnUninstallCompetitors
        /// takes, so they can be passed on to it.
        /// </summary>
        SetupResult OnCheckCompetitors(Action<SetupCallBackItem> CallBack, out List<object> data, out InstalledType installedType);
        SetupResult OnUninstallCompetitors(List<object> data, Action<SetupCallBackItem> CallBack);
        SetupResult OnCheckNewerVersion(Action<SetupCallBackItem> CallBack);
        SetupResult OnSetSettings(List<KeyValuePair<string, string>> settings);
        SetupResult OnPerformAction(Action<SetupCallBackItem> CallBack);
        SetupResult OnComplete(bool rebootingNow, bool launchApp);
        SetupResult onRequestContinuesSetup(bool install);
        void onLangugeChange(string langCode);
    }
}
