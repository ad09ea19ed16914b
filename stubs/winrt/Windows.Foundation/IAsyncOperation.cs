// Stands in for Windows.Foundation.IAsyncOperation<TResult> (WinRT): an operation running on a Task.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        internal Task<TResult> Task { get; }

        public TResult GetResults()
        {
            // Blocks; WinRT throws until completed.
            return Task.Result;
        }
    }
}
