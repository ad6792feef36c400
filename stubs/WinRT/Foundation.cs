// Stand-in for the Windows Runtime's Windows.Foundation async interfaces (the host platform,
// which does not run here). Each operation runs as a .NET Task; AsTask() and await support live
// in namespace System, where .NET keeps them.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);

    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo
    {
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo
    {
        AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }
    }

    internal interface ITaskSource<TResult>
    {
        Task<TResult> Task { get; }
    }

    /// <summary>
    /// One class serves the three interfaces: the work gets a token that Cancel trips and a
    /// reporter that hands progress to the handler set on Progress.
    /// </summary>
    internal class TaskAsyncInfo<TResult, TProgress> : IAsyncAction, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>, IProgress<TProgress>, ITaskSource<TResult>
    {
        private readonly CancellationTokenSource mCancel = new CancellationTokenSource();
        private readonly object mProgressLock = new object();
        private AsyncOperationProgressHandler<TResult, TProgress> mProgress;
        private bool mHasProgress;
        private TProgress mLastProgress;

        public Task<TResult> Task { get; private set; }

        internal TaskAsyncInfo(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> work)
        {
            Task = global::System.Threading.Tasks.Task.Run(() => work(mCancel.Token, this), mCancel.Token);
        }

        public void Cancel()
        {
            mCancel.Cancel();
        }

        public AsyncOperationProgressHandler<TResult, TProgress> Progress
        {
            get { lock (mProgressLock) { return mProgress; } }
            set
            {
                // A handler set after the work has already reported gets the latest report, so a
                // short operation cannot finish before its caller has listened.
                lock (mProgressLock)
                {
                    mProgress = value;
                    if (mHasProgress && value != null) value(this, mLastProgress);
                }
            }
        }

        void IProgress<TProgress>.Report(TProgress value)
        {
            lock (mProgressLock)
            {
                mHasProgress = true;
                mLastProgress = value;
                if (mProgress != null) mProgress(this, value);
            }
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Foundation;

    /// <summary>
    /// Creates the async interfaces over .NET tasks, for the stand-ins' own use.
    /// </summary>
    public static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> work)
        {
            return new TaskAsyncInfo<bool, bool>(async (token, progress) => { await work(token).ConfigureAwait(false); return true; });
        }

        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> work)
        {
            return new TaskAsyncInfo<TResult, bool>((token, progress) => work(token));
        }

        public static IAsyncOperationWithProgress<TResult, TProgress> Run<TResult, TProgress>(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> work)
        {
            return new TaskAsyncInfo<TResult, TProgress>(work);
        }
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source)
        {
            return ((ITaskSource<bool>)source).Task;
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((ITaskSource<TResult>)source).Task;
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return ((ITaskSource<TResult>)source).Task;
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
