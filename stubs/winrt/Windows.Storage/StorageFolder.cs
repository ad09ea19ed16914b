// Stands in for Windows.Storage.StorageFolder (WinRT), the member Jalvivik.Privacy calls: a folder on disk.
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>The file of that name in the folder; the operation fails when there is none.</summary>
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            string file = System.IO.Path.Combine(Path, name);
            return new AsyncOperation<StorageFile>(Task.Run(() =>
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", file);
                }

                return new StorageFile(file);
            }));
        }
    }
}
