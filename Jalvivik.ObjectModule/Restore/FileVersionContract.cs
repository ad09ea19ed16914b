using System;

namespace Jalvivik.ObjectModule.Restore
{
    /// <summary>
    /// One backed-up version of a file, as the backup provider lists it.
    /// </summary>
    public class FileVersionContract
    {
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Size in bytes of this version; folder totals are kept in RestoreItem.FilesSize.
        /// </summary>
        public long SizeBytes { get; set; }

        public long FileId { get; set; }

        public long DeltaId { get; set; }
    }
}
