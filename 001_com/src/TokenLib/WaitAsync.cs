using System;
using System.Threading.Tasks;

namespace TokenLib
{
    /// <summary>
    /// Async/Await isn't available at this time, so need to wait for result in a way that doesn't freeze UI Thread.
    /// </summary>
    public static class WaitAsync
    {
        /// <summary>
        /// Mini wrappers so can replace this with async/await easier when time comes
        /// Wait for async operation to finish result without lock up main thread
        /// Example:
        /// WaitAsync.WaitFor(() => folder.CreateFolderAsync("test", CreationCollisionOption.FailIfExists));
        /// </summary>
        public static T WaitFor<T>(Func<Task<T>> asyncMethod)
        {
            // Runs the async call on a pool thread and blocks the caller on its result; exceptions
            // surface wrapped in AggregateException.
            return Task.Factory.StartNew(() => asyncMethod().Result).Result;
        }

        /// <summary>
        /// Mini wrappers so can replace this with async/await easier when time comes
        /// Wait for async operation to finish result without lock up main thread
        /// Example:
        /// WaitAsync.WaitFor(() => folder.CreateFolderAsync("test", CreationCollisionOption.FailIfExists));
        /// </summary>
        public static void WaitFor(Func<Task> asyncMethod)
        {
            // Same as the generic form for tasks without a result; the caller still blocks until
            // the task completes.
            Task.Factory.StartNew(() => asyncMethod().Wait()).Wait();
        }
    }
}
