namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// The welcome page's verification question "Question1 + Question2 = ?" and the user's
    /// Answer, bound to the answer box. WelcomePageVM.ConfirmVerification checks the sum.
    /// </summary>
    public class VerificationQA
    {
        public string Question1 { get; set; }
        public string Question2 { get; set; }
        public string Answer { get; set; }
    }
}
