namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Input of the utility tool's InstallWSA command, written as encrypted JSON by
    /// BaseSetup.InstallWSA (JalvivikUtilityEx.Program reads wrtdDllLocation and abortInstall).
    /// </summary>
    public class TakeInstrallInfoCDLP
    {
        public string wrtdDllLocation;
        public string activationCode;
        public string installDirectory;
        public string languge;
        public ProxySettingsWSA proxy;
        /// <summary>
        /// Defaults to false; the string fields and proxy default to null until assigned.
        /// </summary>
        public bool abortInstall;
    }
}
