/*
 * Runs documents through a two-stage pipeline: a converter queue whose output feeds an uploader
 * queue, with both wired up in the constructor. Both workers report to the same private handlers,
 * which republish the events with only the document, so subscribers cannot tell which stage raised
 * them. After a command completes, fails or is canceled, its temporary files are deleted. A system
 * network-status listener wakes the uploader whenever an internet connection is available.
 */
using Windows.Networking.Connectivity;
using Windows.Storage;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace TELVATO
{
    internal class TELVATOPublisher
    {

        #region "Events and Delegates"

        /// <summary>
        /// Subscribers receive only the document, not the command that carries its password and
        /// file paths.
        /// </summary>
        internal delegate void TELVATOPublishCommand(TELVATODocument document);

        internal event TELVATOPublishCommand PublishQueued;
        internal event TELVATOPublishCommand PublishStarted;
        internal event TELVATOPublishCommand PublishCompleted;
        internal event TELVATOPublishCommand PublishFailed;

        #endregion

        #region "Member variables"

        /// <summary>
        /// Publish only feeds mConverter; mUploader receives work solely through the output link
        /// set in the constructor.
        /// </summary>
        TELVATOQueue mConverter = null;
        TELVATOQueue mUploader = null;

        #endregion

        internal TELVATOPublisher()
        {
            // Converter queue
            TELVATOQueue.IXWSWorker converter = new TELVATOConverter();
            converter.WorkQueued += OnWorkQueued;
            converter.WorkStarted += OnWorkStarted;
            converter.WorkCompleted += OnWorkCompleted;
            converter.WorkFailed += OnWorkFailed;
            converter.WorkCanceled += OnWorkCanceled;
            mConverter = new TELVATOQueue(converter);

            // Uploader queue
            TELVATOQueue.IXWSWorker uploader = new TELVATOUploader();
            uploader.WorkQueued += OnWorkQueued;
            uploader.WorkStarted += OnWorkStarted;
            uploader.WorkCompleted += OnWorkCompleted;
            uploader.WorkFailed += OnWorkFailed;
            uploader.WorkCanceled += OnWorkCanceled;
            mUploader = new TELVATOQueue(uploader);
            mUploader.Loud = true;

            // Connect the converter queue to the uploader queue
            mConverter.SetOutputQueue(mUploader);

            // Uploader starts whenever it can
            SetUpNetworkChecking();
        }

        internal void Start()
        {
            mConverter.Start();
            mUploader.Start();
        }

        /// <summary>
        /// Every publish enters at the conversion stage; needsRWStream is stored on the command as
        /// NeedsStream for the workers to read.
        /// </summary>
        internal void Publish(TELVATODocument document, bool needsRWStream, string password)
        {
            TELVATOCommand command = new TELVATOCommand(document, password);
            command.NeedsStream = needsRWStream;
            mConverter.Enqueue(command);
        }

        /// <summary>
        /// Cancels in both queues because the document may be in either stage when this is called.
        /// </summary>
        internal void Cancel(TELVATODocument document)
        {
            mConverter.Cancel(document);
            mUploader.Cancel(document);
        }

        /// <summary>
        /// Checks only the converter queue, so a document already handed to the uploader reports
        /// false here.
        /// </summary>
        internal bool IsQueued(TELVATODocument document)
        {
            return mConverter.IsQueued(document);
        }

        #region "TELVATO Worker event handlers"

        private void OnWorkQueued(TELVATOCommand command)
        {
            if (PublishQueued != null)
            {
                PublishQueued(command.Document);
            }
        }

        private void OnWorkStarted(TELVATOCommand command)
        {
            if (PublishStarted != null)
            {
                PublishStarted(command.Document);
            }
        }

        /// <summary>
        /// The public event is raised synchronously before cleanup starts, so subscribers run
        /// before the command's files are deleted.
        /// </summary>
        private async void OnWorkCompleted(TELVATOCommand command)
        {
            if (PublishCompleted != null)
            {
                PublishCompleted(command.Document);
            }
            await Cleanup(command).ConfigureAwait(false);
        }

        private async void OnWorkFailed(TELVATOCommand command)
        {
            if (PublishFailed != null)
            {
                PublishFailed(command.Document);
            }
            await Cleanup(command).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancellation raises no public event; it only releases the command's files.
        /// </summary>
        private async void OnWorkCanceled(TELVATOCommand command)
        {
            await Cleanup(command).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the three files one after another; XodPath needs no null check here because
        /// SafeCleanFileAsync already ignores a null file.
        /// </summary>
        private static async Task Cleanup(TELVATOCommand command)
        {
            if (command != null)
            {
                await SafeCleanFileAsync(command.XodPath).ConfigureAwait(false);

                if (command.ThumbPath != null)
                {
                    await SafeCleanFileAsync(command.ThumbPath).ConfigureAwait(false);
                }

                if (command.XFDFPath != null)
                {
                    await SafeCleanFileAsync(command.XFDFPath).ConfigureAwait(false);
                }
            }
        }


        /// <summary>
        /// Every delete error is swallowed, so a file that is already gone or locked does not stop
        /// the remaining files from being cleaned.
        /// </summary>
        private static async Task SafeCleanFileAsync(StorageFile file)
        {
            if (file != null)
            {
                try
                {
                    await file.DeleteAsync().AsTask().ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion


        #region "Network Checking"

        /// <summary>
        /// The delegate is kept in a field, and the flag below ensures it is added to
        /// NetworkStatusChanged at most once per publisher.
        /// </summary>
        Windows.Networking.Connectivity.NetworkStatusChangedEventHandler networkStatusCallback = null;
        bool registeredNetworkStatusNotif = false;

        private void SetUpNetworkChecking()
        {
            try
            {
                networkStatusCallback = new Windows.Networking.Connectivity.NetworkStatusChangedEventHandler(OnNetworkStatusChange);

                if (!registeredNetworkStatusNotif)
                {
                    Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += networkStatusCallback;
                    registeredNetworkStatusNotif = true;
                }
            }
            catch (Exception )
            { }
        }

        /// <summary>
        /// A null profile means there is no internet connection. Only InternetAccess wakes the
        /// uploader; losing connectivity does nothing here.
        /// </summary>
        private void OnNetworkStatusChange(object sender)
        {
            ConnectionProfile internetConnectionProfile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            bool hasInternet = internetConnectionProfile != null && internetConnectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;

            if (hasInternet)
            {
                mUploader.Wake();
            }
        }

        #endregion

    }
}
