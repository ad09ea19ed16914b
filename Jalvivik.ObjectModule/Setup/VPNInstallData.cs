namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// What this setup run did with the VPN package: included is set when the package was part of
    /// the install, so OnComplete sets the VPN log level and starts the VPN app.
    /// </summary>
    public static class VPNInstallData
    {
        /// <summary>
        /// Shared by the whole process and false until this run sets it.
        /// </summary>
        public static bool included;
    }
}
