namespace Jalvivik.ObjectModule.VPN
{
    /// <summary>
    /// Protection of a detected Wi-Fi network, as the network detector reports it (an int in the
    /// packet's "passwordStrength" value).
    /// </summary>
    public enum PasswordStrength
    {
        /// <summary>
        /// This is read as an int, so the order fixes the values: None 0, OpenPassword 1,
        /// CannotBeDetermined 2.
        /// </summary>
        None,
        OpenPassword,
        CannotBeDetermined
    }
}
