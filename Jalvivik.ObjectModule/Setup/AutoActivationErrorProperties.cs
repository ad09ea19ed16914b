namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Contact links shown when activation during setup fails.
    /// </summary>
    public class AutoActivationErrorProperties
    {
        /// <summary>
        /// The fields start empty, not null, so they can be formatted or shown without null checks.
        /// </summary>
        public string Email = string.Empty;
        public string EmailName = string.Empty;
        public string MyAccountName = string.Empty;
        public string MyAccountURL = string.Empty;
    }
}
