namespace Jalvivik.ObjectModule.Restore
{
    /// <summary>
    /// What a restore job restores and how: the selected items, the destination folder (empty means
    /// the original place), whether the original path is kept under the destination and what to do
    /// when a file already exists. Stored as JSON in the restore policy file and in restore requests.
    /// </summary>
    public class RestorePolicy
    {
        /// <summary>
        /// GetRestorePolicies(items) stores a null array unchanged, so readers may find null here.
        /// </summary>
        public RestoreItem[] Items { get; set; }

        public string RestoreDestination { get; set; }

        public bool IncludePath { get; set; }

        public ConflictResolution ConflictResolution { get; set; }
    }
}
