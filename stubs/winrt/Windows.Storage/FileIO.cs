// Stands in for Windows.Storage.FileIO (WinRT), the member Jalvivik.Privacy calls: reads a file's text.
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage
{
    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file)
        {
            return new AsyncOperation<string>(Task.Run(() => File.ReadAllText(file.Path)));
        }
    }
}
