/*
 * Entry point of the installer service executable. It wraps an InstallService with no WCF host
 * types, a null dependency list and the installer description in a CommonServiceEntry.
 * HandleServiceEntry then acts on the command-line switches, and any exception that escapes is
 * logged while Main returns normally.
 */
using Jalvivik.Common;
using Jalvivik.Common.Service;
using System;

namespace Jalvivik.InstallSrv
{
    static class InstallServiceProgram
    {
        static void Main(string[] args)
        {
            try
            {
                // The first argument is the description constant, but InstallService registers
                // under GlobalVar.INSTALLER_SRV_NAME regardless.
                CommonServiceEntry serviceEntry = new CommonServiceEntry(
                                              new InstallService(GlobalVar.INSTALLER_SRV_DESCRIPTION
                                                                      , Type.EmptyTypes),
                                                null,
                                                GlobalVar.INSTALLER_SRV_DESCRIPTION,
                                                false);
                serviceEntry.HandleServiceEntry(args);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(("Main -" + ex.Message));
            }
        }
    }
}
