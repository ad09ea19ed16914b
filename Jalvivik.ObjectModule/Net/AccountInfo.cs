namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// Result of a sign-in through IAccountService: the account's details when Authenticated, or
    /// the Error text (and the forgot-password link) when not. VerificationCodeRequired asks the
    /// console for a second-factor code, which goes back with PrivateData.
    /// </summary>
    public class AccountInfo
    {
        public bool Authenticated { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Detail appended to the login telemetry event.
        /// </summary>
        public string EventData { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EmailAddress { get; set; }

        public string MyAccountUrl { get; set; }

        public string ForgotMyPasswordUrl { get; set; }

        public bool VerificationCodeRequired { get; set; }

        public string PrivateData { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy; every member is a string or a bool, so the copy
        /// shares nothing mutable with the original.
        /// </summary>
        public AccountInfo Clone()
        {
            return (AccountInfo)MemberwiseClone();
        }
    }
}
