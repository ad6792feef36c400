/*
 * Publishes a document in three steps. It asks the online service to create the document, which is
 * where the upload URLs come from. It then stores the combined size of up to three local files,
 * and PUT-uploads the XOD, XFDF and PNG thumbnail at the same time as background transfers.
 * Progress callbacks pass the bytes moved to the document and cancel the transfer once the command
 * is cancelled. The result is reported through the worker events, while network errors and
 * unexpected exceptions set the command's Requeue flag instead.
 */
using System;
using Windows.Foundation;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Threading.Tasks;

namespace TELVATO
{
    class TELVATOUploader : TELVATOQueue.IXWSWorker
    {
        /// <summary>
        /// Links one upload's progress callbacks to the command; each upload gets its own instance,
        /// tagged with its MIME type string.
        /// </summary>
        private class ProgressReporter
        {
            private TELVATOCommand mCommand;
            private string mType;

            internal ProgressReporter(TELVATOCommand command, string type)
            {
                mCommand = command;
                mType = type;
            }

            /// <summary>
            /// Runs on each progress update of a transfer. It checks cancellation first so a
            /// cancelled command stops the transfer instead of reporting more progress; otherwise
            /// it reports bytes received plus bytes sent, e.g. 4096 sent and 200 received gives
            /// 4296.
            /// </summary>
            internal void OnUploadProgress(IAsyncOperationWithProgress<UploadOperation, UploadOperation> asyncInfo, UploadOperation progressInfo)
            {
                if (mCommand.Cancelled)
                {
                    asyncInfo.Cancel();
                    return;
                }

                ulong total = progressInfo.Progress.TotalBytesToReceive + progressInfo.Progress.TotalBytesToSend;
                ulong current = progressInfo.Progress.BytesReceived + progressInfo.Progress.BytesSent;
                mCommand.Document.NotifyProgressUpload(current, mType);
            }
        }

        /// <summary>
        /// Returns true only when every upload finished without throwing and the command was not
        /// cancelled by the end; every other path returns false.
        /// </summary>
        public async Task<bool> ProcessAsync(TELVATOCommand command)
        {
            bool processingSuccessful = false;

            try
            {
                command.ThrowIfCancellationRequested();
                // delegate to TELVATO server to get urls for file uploads.
                await TELVATOOnline.Instance.DocumentCreateAsync(command.Document).ConfigureAwait(false);
                await CalcTotalUploadSizeAsync(command).ConfigureAwait(false);

                // All three uploads are started before any is awaited so they run concurrently; a
                // null file or blank URL makes that task finish at once without uploading.
                Task xodUploadTask = UploadFileAsync(command.XodPath, command.Document.UploadXodUrl, command, ContentType.XOD);
                Task xfdfUploadTask = UploadFileAsync(command.XFDFPath, command.Document.UploadXfdfUrl, command, ContentType.XFDF);
                Task thumbnailUploadTask = UploadFileAsync(command.ThumbPath, command.Document.UploadThumbUrl, command, ContentType.PNG);

                // If any upload throws, the await rethrows, so the document is not marked
                // published and the matching catch below decides between cancel, requeue or error.
                await Task.WhenAll(xodUploadTask, xfdfUploadTask, thumbnailUploadTask).ConfigureAwait(false);

                command.Document.Published = true;
                // A cancel that arrives after the uploads finished still takes the cancel path, so
                // Published stays true but no completion event is raised.
                command.ThrowIfCancellationRequested();
                NotifyCompleted(command);
                processingSuccessful = true;
            }
            catch (OperationCanceledException)
            {
                NotifyCanceled(command);
            }
            catch (TELVATOException ex)
            {
                // Network errors are treated as transient and left for retry without recording an
                // error, so the finally block raises no failure for them.
                if (ex.Error.Type == TELVATOError.TELVATOErrorType.Network)
                {
                    command.Requeue = true;
                }
                else
                {
                    command.Error = ex.Error;
                }
            }
            catch (System.Exception)
            {
                //
                // uncaught exception. requeue this client request
                command.Requeue = true;
            }
            finally
            {
                // Failure is reported only when an TELVATOError was recorded; requeued commands and
                // cancellations raise no WorkFailed.
                if (!command.Cancelled && (command.Error != null))
                {
                    NotifyFailed(command);
                }
            }
            return processingSuccessful;
        }

        private enum ContentType
        {
            XOD,
            PNG,
            XFDF
        }

        /// <summary>
        /// Opens the file and PUTs it to url with a MIME type chosen from type, then waits for the
        /// transfer to finish. A status outside 200–299, e.g. 403, is thrown as a plain exception,
        /// which ProcessAsync handles by requeuing.
        /// </summary>
        private async Task UploadFileAsync(StorageFile file, string url, TELVATOCommand command, ContentType type)
        {
            if (file == null || string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            // Checked before the file is opened, so a cancelled command never starts a new
            // transfer.
            command.ThrowIfCancellationRequested();

            IRandomAccessStreamWithContentType fileStream = null;
            try
            {
                fileStream = await file.OpenReadAsync().AsTask().ConfigureAwait(false);
                BackgroundUploader uploader = new BackgroundUploader();
                uploader.Method = "PUT";
                string contentType = "";
                switch (type)
                {
                    case ContentType.XOD:
                        contentType = "application/vnd.ms-xpsdocument";
                        break;
                    case ContentType.XFDF:
                        contentType = "application/xml";
                        break;
                    case ContentType.PNG:
                        contentType = "image/png";
                        break;
                }
                uploader.SetRequestHeader("Content-Type", contentType);

                UploadOperation uploadOperation = await uploader.CreateUploadFromStreamAsync(new Uri(url), fileStream).AsTask().ConfigureAwait(false);
                IAsyncOperationWithProgress<UploadOperation, UploadOperation> uploadProgressHandler = uploadOperation.StartAsync();
                ProgressReporter progressReporter = new ProgressReporter(command, contentType);
                // The handler is attached to the operation returned by StartAsync, and the await
                // below lasts until the transfer completes or is cancelled from the handler.
                uploadProgressHandler.Progress = progressReporter.OnUploadProgress;
                await uploadProgressHandler.AsTask().ConfigureAwait(false);

                Windows.Networking.BackgroundTransfer.ResponseInformation resp = uploadOperation.GetResponseInformation();
                uint statusCode = resp.StatusCode;
                if (statusCode < 200 || statusCode > 299)
                {
                    throw new System.Exception(string.Format("HTTP Error code: {0}", statusCode));
                }
            }
            finally
            {
                // The stream is disposed whether the upload succeeded or threw; errors from
                // Dispose are swallowed so they cannot replace the upload's own exception.
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Dispose();
                    }
                    catch (System.Exception) { }
                }
            }
        }

        /// <summary>
        /// Stores the combined size on the document before any upload starts, so progress can be
        /// measured against it; missing or unreadable files count as zero bytes.
        /// </summary>
        private async Task CalcTotalUploadSizeAsync(TELVATOCommand command)
        {
            ulong total = 0;
            total += await GetTotalBytesAsync(command.XodPath).ConfigureAwait(false);
            total += await GetTotalBytesAsync(command.XFDFPath).ConfigureAwait(false);
            total += await GetTotalBytesAsync(command.ThumbPath).ConfigureAwait(false);
            command.Document.SetTotalBytesToUpload(total);
        }

        /// <summary>
        /// Returns the file's size in bytes, or 0 when the file is null or reading its properties
        /// throws.
        /// </summary>
        private async Task<ulong> GetTotalBytesAsync(StorageFile path)
        {
            ulong total = 0;
            try
            {
                if (path != null)
                {
                    Windows.Storage.FileProperties.BasicProperties props = await path.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
                    total = props.Size;
                }
            }
            catch (System.Exception) { }
            return total;
        }

        /// <summary>
        /// Within this class only WorkCompleted, WorkFailed and WorkCanceled are raised.
        /// </summary>
        public event TELVATOQueue.TELVATOWorkerCommand WorkQueued;
        public event TELVATOQueue.TELVATOWorkerCommand WorkStarted;
        public event TELVATOQueue.TELVATOWorkerCommand WorkCompleted;
        public event TELVATOQueue.TELVATOWorkerCommand WorkFailed;
        public event TELVATOQueue.TELVATOWorkerCommand WorkCanceled;

        /// <summary>
        /// The null check skips raising the event when no handler is subscribed.
        /// </summary>
        private void NotifyCompleted(TELVATOCommand command)
        {
            if (WorkCompleted != null)
            {
                WorkCompleted(command);
            }
        }

        private void NotifyFailed(TELVATOCommand command)
        {
            if (WorkFailed != null)
            {
                WorkFailed(command);
            }
        }

        private void NotifyCanceled(TELVATOCommand command)
        {
            if (WorkCanceled != null)
            {
                WorkCanceled(command);
            }
        }
    }

}
