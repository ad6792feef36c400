// Stand-in for the Windows Runtime's thread pool, core application view, dispatcher and
// cryptographic buffers (the host platform, which does not run here). There is no UI thread, so
// dispatched handlers run on the caller's thread.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Core;

namespace Windows.System.Threading
{
    public delegate void WorkItemHandler(IAsyncAction operation);

    public static class ThreadPool
    {
        /// <summary>
        /// The action completes when the handler returns; it gets the action itself, as on Windows.
        /// It never runs the handler on the caller's thread, which a queue worker's loop would then hold for good.
        /// </summary>
        public static IAsyncAction RunAsync(WorkItemHandler handler)
        {
            TaskCompletionSource<IAsyncAction> self = new TaskCompletionSource<IAsyncAction>(TaskCreationOptions.RunContinuationsAsynchronously);
            IAsyncAction action = AsyncInfo.Run(async token => handler(await self.Task.ConfigureAwait(false)));
            self.SetResult(action);
            return action;
        }
    }
}

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority
    {
        Normal = 0
    }

    public sealed class CoreDispatcher
    {
        internal CoreDispatcher()
        {
        }

        public bool HasThreadAccess { get { return true; } }

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            agileCallback();
            return AsyncInfo.Run(token => Task.CompletedTask);
        }
    }

    public sealed class CoreWindow
    {
        internal CoreWindow()
        {
            Dispatcher = new CoreDispatcher();
        }

        public CoreDispatcher Dispatcher { get; private set; }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        internal CoreApplicationView()
        {
            CoreWindow = new CoreWindow();
        }

        public CoreWindow CoreWindow { get; private set; }
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8
    }

    public static class CryptographicBuffer
    {
        private sealed class ByteBuffer : IBuffer
        {
            internal byte[] Bytes;
        }

        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            return new ByteBuffer { Bytes = Encoding.UTF8.GetBytes(value) };
        }

        public static string EncodeToBase64String(IBuffer buffer)
        {
            return Convert.ToBase64String(((ByteBuffer)buffer).Bytes);
        }
    }
}
