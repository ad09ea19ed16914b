namespace Jalvivik.Common
{
    /// <summary>
    /// Tells the watcher service (GlobalVar.WATCHER_SRV_NAME) what state a service should be in:
    /// a value per service under the product's WatchDog key.
    /// </summary>
    public static class WatchDog
    {
        /// <summary>
        /// Stored as a DWORD, so the numbers 0 and 1 must stay as they are.
        /// </summary>
        public enum WatchType
        {
            Stopped = 0,
            Running = 1
        }

        public const string WatchDogRootKey = GlobalVar.ProductRootKey + @"\WatchDog";

        /// <summary>
        /// Writes one value, named after the service, under WatchDogRootKey, and returns
        /// RegHelper's result.
        /// </summary>
        public static bool SetWatchDog(string serviceName, WatchType watchType)
        {
            Logger.Instance.Trace($"WatchDog SetWatchDog - {serviceName}: {watchType}");
            return RegHelper.SetDwordValue(WatchDogRootKey, serviceName, (int)watchType);
        }
    }
}
