namespace Jalvivik.ObjectModule.Packets.Policies
{
    /// <summary>
    /// How the console lists quarantined items: one line per item, or grouped by scan.
    /// Stored as an integer in the console settings ("QurantineViewMode").
    /// </summary>
    public enum QurantineViewMode
    {
        /// <summary>
        /// Persisted as an integer, so these values must stay fixed for stored settings to read
        /// back the same.
        /// </summary>
        ListView = 0,
        GroupView = 1
    }
}
