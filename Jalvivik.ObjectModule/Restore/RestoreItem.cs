using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Restore
{
    /// <summary>
    /// One entry of the backed-up tree shown for restore: a folder (with its children, file count
    /// and size) or a file (with the version to restore).
    /// </summary>
    public class RestoreItem
    {
        public string Path { get; set; }

        public string DisplayName { get; set; }

        public bool IsFolder { get; set; }

        public long FilesCount { get; set; }

        public long FilesSize { get; set; }

        /// <summary>
        /// Child entries of a folder entry; a file entry carries FileVersion instead.
        /// </summary>
        public List<RestoreItem> Children { get; set; }

        public FileVersionContract FileVersion { get; set; }
    }
}
