// Stand-in for the Windows Runtime's Windows.Networking APIs (the host platform, which does not
// run here): uploads are real HTTP requests through System.Net.Http, and the network's state is
// read from System.Net.NetworkInformation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using NetChange = System.Net.NetworkInformation.NetworkChange;
using NetInterface = System.Net.NetworkInformation.NetworkInterface;
using NetStatus = System.Net.NetworkInformation.OperationalStatus;
using NetType = System.Net.NetworkInformation.NetworkInterfaceType;

namespace Windows.Networking.BackgroundTransfer
{
    public struct BackgroundUploadProgress
    {
        public ulong BytesReceived;
        public ulong BytesSent;
        public ulong TotalBytesToReceive;
        public ulong TotalBytesToSend;
    }

    public sealed class ResponseInformation
    {
        internal ResponseInformation(uint statusCode)
        {
            StatusCode = statusCode;
        }

        public uint StatusCode { get; private set; }
    }

    public sealed class BackgroundUploader
    {
        /// <summary>
        /// Uploads run inside the process through this one shared HttpClient rather than through
        /// the Windows background transfer service. An upload here therefore stops with the process
        /// instead of outliving the app.
        /// </summary>
        internal static readonly HttpClient sClient = new HttpClient();
        private readonly Dictionary<string, string> mHeaders = new Dictionary<string, string>();
        private string mContentType;

        public string Method { get; set; } = "POST";

        public void SetRequestHeader(string headerName, string headerValue)
        {
            // The content type belongs to the body, which is made when the upload starts.
            if (string.Equals(headerName, "Content-Type", StringComparison.OrdinalIgnoreCase)) mContentType = headerValue;
            else mHeaders[headerName] = headerValue;
        }

        public IAsyncOperation<UploadOperation> CreateUploadFromStreamAsync(Uri uri, IRandomAccessStream sourceStream)
        {
            return AsyncInfo.Run(token => Task.FromResult(new UploadOperation(uri, Method, mHeaders, mContentType, sourceStream.AsStream())));
        }
    }

    public sealed class UploadOperation
    {
        private const int sChunkSize = 16 * 1024;
        private readonly Uri mUri;
        private readonly string mMethod;
        private readonly Dictionary<string, string> mHeaders;
        private readonly string mContentType;
        private readonly Stream mSource;
        private ResponseInformation mResponse;

        internal UploadOperation(Uri uri, string method, Dictionary<string, string> headers, string contentType, Stream source)
        {
            mUri = uri;
            mMethod = method;
            mHeaders = headers;
            mContentType = contentType;
            mSource = source;
        }

        public BackgroundUploadProgress Progress { get; private set; }

        public ResponseInformation GetResponseInformation()
        {
            return mResponse;
        }

        /// <summary>
        /// Sends the stream's bytes from its current position, reporting the bytes sent after each
        /// chunk; the last report comes with the response.
        /// </summary>
        public IAsyncOperationWithProgress<UploadOperation, UploadOperation> StartAsync()
        {
            return AsyncInfo.Run<UploadOperation, UploadOperation>(async (token, progress) =>
            {
                ulong total = (ulong)(mSource.Length - mSource.Position);
                Progress = new BackgroundUploadProgress { TotalBytesToSend = total };
                var request = new HttpRequestMessage(new HttpMethod(mMethod), mUri);
                foreach (var header in mHeaders) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                request.Content = new ProgressContent(mSource, sent =>
                {
                    Progress = new BackgroundUploadProgress { BytesSent = sent, TotalBytesToSend = total };
                    progress.Report(this);
                });
                request.Content.Headers.ContentLength = (long)total;
                if (mContentType != null) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(mContentType);

                using (HttpResponseMessage response = await BackgroundUploader.sClient.SendAsync(request, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    mResponse = new ResponseInformation((uint)response.StatusCode);
                    Progress = new BackgroundUploadProgress { BytesSent = total, TotalBytesToSend = total, BytesReceived = (ulong)body.Length, TotalBytesToReceive = (ulong)body.Length };
                    progress.Report(this);
                }
                return this;
            });
        }

        private sealed class ProgressContent : HttpContent
        {
            private readonly Stream mSource;
            private readonly Action<ulong> mSent;

            internal ProgressContent(Stream source, Action<ulong> sent)
            {
                mSource = source;
                mSent = sent;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
            {
                byte[] buffer = new byte[sChunkSize];
                ulong sent = 0;
                int read;
                while ((read = await mSource.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    sent += (ulong)read;
                    mSent(sent);
                }
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                return SerializeToStreamAsync(stream, context, CancellationToken.None);
            }

            protected override bool TryComputeLength(out long length)
            {
                length = mSource.Length - mSource.Position;
                return true;
            }
        }
    }
}

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public enum NetworkConnectivityLevel
    {
        LocalAccess,
        InternetAccess
    }

    public sealed class ConnectionProfile
    {
        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            // Any available network counts as internet access here. Windows checks whether the
            // internet can actually be reached, and it also has None and ConstrainedInternetAccess
            // levels, which this stub never returns.
            return NetInterface.GetIsNetworkAvailable() ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess;
        }
    }

    public static class NetworkInformation
    {
        /// <summary>
        /// Raised when the machine's network addresses or availability change.
        /// </summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add
            {
                NetChange.NetworkAddressChanged += (sender, args) => value(null);
                NetChange.NetworkAvailabilityChanged += (sender, args) => value(null);
            }
            // Removing a handler does nothing in this stub, unlike Windows. A handler once added
            // stays attached to both .NET events for the life of the process.
            remove
            {
            }
        }

        /// <summary>
        /// A profile while a network interface other than loopback is up; null without one.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            // Any interface that is up and is not loopback yields a profile, without the Windows
            // check that the connection reaches the internet.
            bool up = NetInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == NetStatus.Up && n.NetworkInterfaceType != NetType.Loopback);
            return up ? new ConnectionProfile() : null;
        }
    }
}
