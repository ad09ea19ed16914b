namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// How a setup result asks for a reboot: whether it counts down, for how long, and what the
    /// user may do about it.
    /// </summary>
    public class RebootProperties
    {
        public bool enabled;
        public int timeoutInSeconds;
        /// <summary>
        /// Both user permissions start true, enabled starts false and timeoutInSeconds starts at 0.
        /// </summary>
        public bool allowUserToCancel = true;
        public bool allowUserToModify = true;
        public string message = string.Empty;
        public string userCancelMessage = string.Empty;
    }
}
