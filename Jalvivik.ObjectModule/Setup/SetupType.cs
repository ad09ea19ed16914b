namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// What a setup run does.
    /// </summary>
    public enum SetupType
    {
        /// <summary>
        /// None is zero, so an unassigned SetupType reads as None.
        /// </summary>
        None = 0,
        Install,
        Uninstall,
        Upgrade,
        Update,
        WSAUpdate,
        Custom,
        MajorUpgradeCU,
        Create4TasksForTheUAC
    }
}
