namespace Jalvivik.ObjectModule.SMBPolicies
{
    /// <summary>
    /// Top-level keys of a policy document.
    /// </summary>
    public enum PolicyAttributes
    {
        /// <summary>
        /// The names are the key text, so renaming a member changes the key it stands for.
        /// </summary>
        id,
        type,
        version,
        attributes
    }
}
