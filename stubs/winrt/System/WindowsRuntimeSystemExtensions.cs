// Stands in for System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime), the member
// Jalvivik.Privacy calls: the Task of a WinRT operation.
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            var operation = source as AsyncOperation<TResult>;
            return operation != null ? operation.Task : Task.Run(() => source.GetResults());
        }
    }
}
