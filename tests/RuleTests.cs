using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static TELVATO.Tests.Harness;

namespace TELVATO.Tests
{
    /// <summary>
    /// The rules the jobs rest on: progress, versions, share lists, requeue, error messages.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ProgressWeighsConversionAt75AndUploadBytesAt25()
        {
            var progress = new TELVATODocument.TELVATODocumentProgress();
            Assert.True(progress.UpdateConversion(60));
            Assert.False(progress.UpdateConversion(60));
            // Without a total upload size only the conversion counts: floor(75 * 60 / 100).
            Assert.Equal(45UL, progress.Overall);

            progress.SetTotalBytesToUpload(1200);
            progress.UpdateUpload(100, "xod");
            progress.UpdateUpload(200, "png");
            Assert.Equal(51UL, progress.Overall);
            // A type's count replaces its earlier one, and a change that leaves the floored
            // percentage as it was is not reported.
            Assert.False(progress.UpdateUpload(200, "png"));
            Assert.False(progress.UpdateUpload(210, "png"));
            Assert.Equal(51UL, progress.Overall);
            Assert.True(progress.UpdateConversion(100));
            Assert.True(progress.UpdateUpload(990, "xod"));
            Assert.Equal(100UL, progress.Overall);
        }

        [Fact]
        public void ClientVersionComparesNumericParts()
        {
            Assert.True(TELVATOUtil.ClientVersionLess("1.5", "1.10"));
            Assert.False(TELVATOUtil.ClientVersionLess("1.5", "1.5"));
            Assert.False(TELVATOUtil.ClientVersionLess("1.10", "1.9"));
        }

        [Fact]
        public async Task MailDropsInvalidAddresses()
        {
            TELVATOShare share = new TELVATODocument(await NewPdfAsync("mail.pdf")).Share();
            share.Mail(new[] { "bob@example.com", "not-an-email", "two@@example.com", "" }, TELVATOUser.TELVATOUserPermission.Collaborator);
            Assert.Equal("bob@example.com", Assert.Single(share.Recipients).Email);
        }

        [Fact]
        public async Task UserBothAddedAndRemovedIsNeitherInvitedNorRemoved()
        {
            TELVATODocument document = await PublishAsync("cleanup.pdf");
            var bob = new TELVATOUser("bob@example.com", TELVATOUser.TELVATOUserPermission.Collaborator);
            var carol = new TELVATOUser("carol@example.com", TELVATOUser.TELVATOUserPermission.Collaborator);
            // Without the cleanup, removing bob, who has no id yet, would fail the share.
            Assert.True(await SubmitAsync(document.Share().Mail(new[] { bob, carol }).Remove(new[] { bob })));
            Assert.Equal(new[] { Email, "carol@example.com" }, ServerCollaborators(document).Select(c => (string)c["email"]));
        }

        [Fact]
        public async Task UploaderRequeuesOnLostConnectionAndFailsOnServerError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string lostUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/v1/";
            listener.Stop();
            TELVATOOnline online = TELVATOOnline.Instance;
            try
            {
                TELVATOCommand lost = await UploadThroughAsync(lostUrl);
                Assert.True(lost.Requeue);
                Assert.Null(lost.Error);

                TELVATOCommand refused = await UploadThroughAsync(BaseUrl + "missing/");
                Assert.False(refused.Requeue);
                Assert.Equal(TELVATOError.TELVATOErrorType.Server, refused.Error.Type);

                // Through the queue: requeued on the lost connection, then failed by the server
                // once it answers, and not queued again.
                var uploader = new TELVATOUploader();
                var queue = new TELVATOQueue(uploader);
                var failed = new ManualResetEventSlim();
                uploader.WorkFailed += c => failed.Set();
                var command = new TELVATOCommand(new TELVATODocument(await NewPdfAsync("requeued.pdf")), null);
                UseServiceAt(lostUrl);
                queue.Start();
                queue.Enqueue(command);
                // The document waits once the queue has taken it back; queued alone it is already
                // before its first attempt.
                await UntilAsync(() => command.Document.Waiting, "requeued");
                UseServiceAt(BaseUrl + "missing/");
                // Each poll wakes the queue from its requeue pause.
                await UntilAsync(() => { queue.Wake(); return failed.IsSet; }, "failed by the server", 10);
                await Task.Delay(300);
                Assert.False(queue.IsQueued(command.Document));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELVATO_BASE_URL", BaseUrl);
                TELVATOOnline.Instance = online;
            }
        }

        /// <summary>
        /// One upload with the service at the given address; WorkFailed must come exactly when the
        /// command carries an error.
        /// </summary>
        private static async Task<TELVATOCommand> UploadThroughAsync(string baseUrl)
        {
            UseServiceAt(baseUrl);
            var uploader = new TELVATOUploader();
            bool failed = false;
            uploader.WorkFailed += c => failed = true;
            var command = new TELVATOCommand(new TELVATODocument(await NewPdfAsync("upload.pdf")), null);
            Assert.False(await uploader.ProcessAsync(command));
            Assert.Equal(command.Error != null, failed);
            return command;
        }

        /// <summary>
        /// Holds the first command until let go, and reports each command it was given.
        /// </summary>
        private sealed class HeldWorker : TELVATOQueue.IXWSWorker
        {
            internal readonly ManualResetEventSlim Running = new ManualResetEventSlim(), LetGo = new ManualResetEventSlim();
            internal readonly BlockingCollection<TELVATOCommand> Processed = new BlockingCollection<TELVATOCommand>();
            public event TELVATOQueue.TELVATOWorkerCommand WorkQueued, WorkStarted, WorkCompleted, WorkFailed, WorkCanceled;

            public Task<bool> ProcessAsync(TELVATOCommand command)
            {
                Running.Set();
                LetGo.Wait();
                Processed.Add(command);
                return Task.FromResult(true);
            }
        }

        [Fact]
        public async Task QueueTakesACommandQueuedAsItsWorkerGoesToWait()
        {
            var worker = new HeldWorker();
            var queue = new TELVATOQueue(worker);
            queue.Start();
            TELVATODocument document = new TELVATODocument(await NewPdfAsync("queued.pdf"));
            TELVATOCommand first = new TELVATOCommand(document, null), second = new TELVATOCommand(document, null);
            queue.Enqueue(first);
            Assert.True(worker.Running.Wait(TimeSpan.FromSeconds(10)));
            // The worker finishes the first command, finds the queue empty and goes to wait while
            // the second one comes: its signal must not be lost.
            object condition = typeof(TELVATOQueue).GetField("mCondition", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
            lock (condition)
            {
                worker.LetGo.Set();
                Thread.Sleep(300);
                queue.Enqueue(second);
            }
            TELVATOCommand processed;
            Assert.True(worker.Processed.TryTake(out processed, TimeSpan.FromSeconds(10)) && processed == first);
            Assert.True(worker.Processed.TryTake(out processed, TimeSpan.FromSeconds(10)) && processed == second, "the second command waits");
        }

        [Fact]
        public void ExceptionMessageNamesTheErrorTypeAndCause()
        {
            var expected = new Dictionary<TELVATOError.TELVATOErrorType, string>
            {
                { TELVATOError.TELVATOErrorType.Network, "Network error" },
                { TELVATOError.TELVATOErrorType.Server, "Server Error" },
                { TELVATOError.TELVATOErrorType.Conversion, "Conversion error" },
                { TELVATOError.TELVATOErrorType.FileNotFound, "File not found" },
                { TELVATOError.TELVATOErrorType.Storage, "Storage error" },
                { TELVATOError.TELVATOErrorType.Internal, "Internal error" },
                { TELVATOError.TELVATOErrorType.None, "[Internal]" },
                { TELVATOError.TELVATOErrorType.ServiceUnavailable, "[Internal]" },
            };
            foreach (var pair in expected)
            {
                Assert.Equal("TELVATOException " + pair.Value + " : boom", new TELVATOException(pair.Key, new Exception("boom")).Message);
            }
            Assert.Equal("TELVATOException Network error", new TELVATOException(TELVATOError.TELVATOErrorType.Network, null).Message);
        }
    }
}
