using Jalvivik.Common;
using Jalvivik.Common.Service;
using System;

namespace Jalvivik.ControlCenterSrv
{
    static class CntlSrvProgram
    {
        /// <summary>
        /// /D runs the service in a console, /COMMAND runs it without the console loop, /I and /U
        /// install and uninstall it; with no switch it runs under the service control manager.
        /// </summary>
        static void Main(string[] args)
        {
            // Any exception escaping service entry is logged by its message only, and Main then
            // returns normally instead of crashing.
            try
            {
                new CommonServiceEntry(new CntlSrvCommonService(), null, GlobalVar.CNTLCTRS_SRV_NAME, false).HandleServiceEntry(args);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Main - " + ex.Message);
            }
        }
    }
}
