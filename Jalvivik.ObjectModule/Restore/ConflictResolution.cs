namespace Jalvivik.ObjectModule.Restore
{
    /// <summary>
    /// What a restore does with a file that already exists at the destination. Converted by value
    /// (byte) to the backup provider's own enum.
    /// </summary>
    public enum ConflictResolution : byte
    {
        /// <summary>
        /// The numeric values must match the backup provider's enum, because conversion is by
        /// value.
        /// </summary>
        Overwrite = 0,
        Skip = 1,
        Rename = 2
    }
}
