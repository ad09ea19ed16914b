namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// The check question of the welcome page: two numbers to add, and the user's answer.
    /// </summary>
    public class VerificationQA
    {
        /// <summary>
        /// All three default to empty strings, so unset values are empty, not null.
        /// </summary>
        public string Question1 { get; set; } = string.Empty;
        public string Question2 { get; set; } = string.Empty;
        public string Answer { get; set; } = string.Empty;
    }
}
