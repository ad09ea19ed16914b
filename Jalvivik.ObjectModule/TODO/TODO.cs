namespace Jalvivik.ObjectModule.TODO
{
    /// <summary>
    /// Switches for features that are built in but may be held back in a release.
    /// </summary>
    public static class TODO
    {
        /// <summary>
        /// The camera and microphone detector (privacy protection) is active.
        /// </summary>
        public static bool EnableCamMicDetector = true;

        /// <summary>
        /// When set, the AV feature reports no error while its engine services are not installed.
        /// </summary>
        public static bool DisableAVFeatureErrors = false;

        /// <summary>
        /// ARM64 builds run natively on ARM machines instead of being treated as emulated.
        /// </summary>
        public static bool ARM64TweaksEnabled = true;
    }
}
