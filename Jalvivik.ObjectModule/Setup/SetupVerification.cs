namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// Whether the welcome page asks the user to answer a check question before setup goes on,
    /// and what it says.
    /// </summary>
    public class SetupVerification
    {
        /// <summary>
        /// Enabled defaults to false, so the check stays off unless it is set.
        /// </summary>
        public bool Enabled;
        public string Title = string.Empty;
        public string Message = string.Empty;
    }
}
