// Stands in for Windows.Storage.StorageFile (WinRT): a file on disk.
namespace Windows.Storage
{
    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path);
    }
}
