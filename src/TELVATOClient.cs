/*
 * Singleton entry point that app code uses to start the sharing service, set the account, publish
 * files as documents, list them and follow their progress through events. Start creates a
 * TELVATOPublisher and turns its queued, started, completed and failed callbacks into the client's
 * Share events, while TELVATOOnline makes the server calls and XWSDB holds the account JSON. The
 * document set mDocuments is used by the publisher callbacks, the server sync and the public
 * getters, and each access outside the constructor takes lock(this). Every event is raised on the
 * main view's UI thread, through its dispatcher when the caller is on another thread. Start must
 * have created the publisher before CreateDocumentAsync, SubmitAsync, Cancel or Republish run,
 * because they call it.
 */
using pdftron.PDF.Tools.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Data.Json;
using Windows.Networking.BackgroundTransfer;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Core;

namespace TELVATO
{
    public class TELVATOClient
    {
        /// <summary>
        /// Client version that CheckServerAsync compares with the server's current and minimum
        /// versions.
        /// </summary>
        private const string mVersion = "1.5";
        /// <summary>
        /// Holds the single instance; the empty static constructor keeps the type from being marked
        /// beforefieldinit, so the client is built on the first read of Instance and not earlier.
        /// </summary>
        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly TELVATOClient instance = new TELVATOClient();
        }

        /// <summary>
        /// Tells Error listeners which operation failed; Start reports Link, Configure reports
        /// AccountUpdate, and NotifyFailed logs its failures under Share.
        /// </summary>
        public enum TELVATOErrorAction
        {
            Link = 0,
            AccountUpdate = 1,
            DocumentRetrieval = 2,
            CollaboratorRetrieval = 3,
            CollaboratorUpdate = 4,
            DocumentUpdate = 5,
            Share = 6,
        }

        public delegate void TELVATOErrorEvent(TELVATOErrorAction action, TELVATOError error);

        public delegate void TELVATOShareEvent(TELVATOShare share);

        public event EventHandler ServiceStarted;

        public event EventHandler DocumentsLoaded;

        /// <summary>
        /// Raised for failures of work this class runs in the background, such as Start and
        /// Configure, and for anything passed to NotifyError.
        /// </summary>
        public event TELVATOErrorEvent Error;

        public event TELVATOShareEvent ShareQueued;

        public event TELVATOShareEvent ShareStarted;

        public event TELVATOShareEvent ShareCompleted;

        public event TELVATOShareEvent ShareFailed;

        /// <summary>
        /// Created once by StartAsync; stays null until Start has run.
        /// </summary>
        private TELVATOPublisher mPublisher;
        /// <summary>
        /// Local documents, merged from the server and from submitted shares; guarded by
        /// lock(this), and GetDocumentsImpl hands out copies.
        /// </summary>
        private HashSet<TELVATODocument> mDocuments;
        /// <summary>
        /// Set after the first server sync finishes and not cleared in this class, so later
        /// document requests skip the server.
        /// </summary>
        private bool mDocsLoaded;
        private bool mStarted;
        /// <summary>
        /// Blocks further start attempts while the online start runs and after it succeeds; a
        /// failed online start clears it.
        /// </summary>
        private bool mStarting;
        /// <summary>
        /// Result of the last successful CheckServerAsync, or null before one succeeds.
        /// </summary>
        private TELVATOUpdate mUpdateInfo;
        private AnalyticsHandlerBase mAnalyticsHandler;
        /// <summary>
        /// True while LoadOnlineDocumentsAsync runs; GetDocumentsImplAsync reads it so it won't
        /// start a second sync.
        /// </summary>
        private bool mLoadingDocs;
        private DateTime? mLastDocumentSync = null;

        public static TELVATOClient Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when XWSDB.Instance is null, after sending an analytics
        /// event through AnalyticsHandler.
        /// </summary>
        public string Email
        {
            get
            {
                if (XWSDB.Instance == null)
                {
                    AnalyticsHandler.SendEvent("[Xodo Connect] [TELVATO] Avoided crash from XWSDB.Instance in TELVATOClient.Email");
                    return null;
                }

                return XWSDB.Instance.Email;
            }
            // Rewrites the stored account JSON with one field replaced, through XWSDB only,
            // without any server call.
            private set
            {
                JsonObject newAccount = XWSDB.Instance.GetAccount();
                newAccount.SetNamedValue("email", JsonValue.CreateStringValue(value));
                XWSDB.Instance.UpdateAccount(newAccount);
            }
        }

        public string UserName
        {
            get
            {
                if (XWSDB.Instance == null)
                {
                    AnalyticsHandler.SendEvent("[Xodo Connect] [TELVATO] Avoided crash from XWSDB.Instance in TELVATOClient.UserName");
                    return null;
                }

                return XWSDB.Instance.Username;
            }
            private set
            {
                JsonObject newAccount = XWSDB.Instance.GetAccount();
                newAccount.SetNamedValue("username", JsonValue.CreateStringValue(value));
                XWSDB.Instance.UpdateAccount(newAccount);
            }
        }

        public bool Started
        {
            get
            {
                return mStarted;
            }
        }

        /// <summary>
        /// True once XWSDB holds account data; GetDocumentsImplAsync and ConfigureImplAsync branch
        /// on this same flag.
        /// </summary>
        public bool HasAccount
        {
            get
            {
                return XWSDB.Instance.Loaded;
            }
        }

        /// <summary>
        /// Starts as the AnalyticsHandlerBase made in the constructor; only code in this assembly
        /// can read it.
        /// </summary>
        public AnalyticsHandlerBase AnalyticsHandler
        {
            internal get
            {
                return mAnalyticsHandler;
            }

            set
            {
                mAnalyticsHandler = value;
            }
        }

        /// <summary>
        /// Creating the client also replaces the XWSDB and TELVATOOnline instances, so this has to run
        /// before anything uses them.
        /// </summary>
        private TELVATOClient()
        {
            // The whole constructor runs inside the first read of Instance, so XWSDB and
            // TELVATOOnline get their new instances at that moment.
            mDocuments = new HashSet<TELVATODocument>();
            mStarted = false;
            mStarting = false;
            mUpdateInfo = null;
            mAnalyticsHandler = new AnalyticsHandlerBase();
            XWSDB.Instance = new XWSDB();
            TELVATOOnline.Instance = new TELVATOOnline();
        }

        private async Task StartAsync()
        {
            // The lock makes publisher creation and its event wiring happen at most once even if
            // Start is called concurrently. mStarting stays set while the online start runs and
            // after it succeeds; a failed online start clears it, so the next call runs it again.
            lock (this)
            {
                if (mStarting)
                {
                    return;
                }

                mStarting = true;
                if (!mStarted)
                {
                    mPublisher = new TELVATOPublisher();
                    mPublisher.PublishQueued += OnPublishQueued;
                    mPublisher.PublishStarted += OnPublishStarted;
                    mPublisher.PublishCompleted += OnPublishCompleted;
                    mPublisher.PublishFailed += OnPublishFailed;
                    mPublisher.Start();
                    mStarted = true;
                }
            }

            // The server start runs after the lock is released, because an await isn't allowed
            // inside a lock statement; its exceptions propagate to Start.
            try
            {
                await TELVATOOnline.Instance.StartAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                lock (this)
                {
                    mStarting = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns at once; the start runs on the thread pool and a failure arrives as an Error
        /// event with action Link, with non-TELVATO exceptions wrapped as Internal errors.
        /// </summary>
        public void Start()
        {
            Task.Run(async () =>
            {
                try
                {
                    await StartAsync().ConfigureAwait(false);
                }
                catch (TELVATOException ex)
                {
                    NotifyError(TELVATOErrorAction.Link, ex.Error);
                }
                catch (Exception ex)
                {
                    NotifyError(TELVATOErrorAction.Link, new TELVATOError(TELVATOError.TELVATOErrorType.Internal, ex));
                }
            });
        }

        /// <summary>
        /// Unlike Configure, exceptions reach the caller through the returned task and no Error
        /// event is raised.
        /// </summary>
        public async Task ConfigureAsync(string username, string email)
        {
            await ConfigureImplAsync(username, email).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns at once; failures, including a blank username, become Error events with action
        /// AccountUpdate.
        /// </summary>
        public void Configure(string username, string email)
        {
            Task.Run(async () =>
            {
                try
                {
                    await ConfigureImplAsync(username, email).ConfigureAwait(false);
                }
                catch (TELVATOException ex)
                {
                    NotifyError(TELVATOErrorAction.AccountUpdate, ex.Error);
                }
                catch (Exception ex)
                {
                    NotifyError(TELVATOErrorAction.AccountUpdate, new TELVATOError(
                        TELVATOError.TELVATOErrorType.Internal, ex));
                }
            });
        }

        /// <summary>
        /// Nothing in the body is awaited, so the document is built and handed to the publisher on
        /// the caller's thread and the task is already complete on return; a null file faults the
        /// task with ArgumentException.
        /// </summary>
        public async Task<TELVATODocument> CreateDocumentAsync(pdftron.PDF.PDFDoc pdfDoc, StorageFile file, bool needsRWStream, string password = null)
        {
            TELVATODocument document;
            try
            {
                if (file == null)
                {
                    throw new ArgumentException("file cannot be null");
                }
                else
                {
                    document = new TELVATODocument(file);
                }

                // The document is returned straight away while publishing continues in the
                // background; progress arrives through the Share events. Retry publishes it again
                // with the same stream need and password.
                document.NeedsRWStream = needsRWStream;
                document.Password = password;
                Republish(document);
            }
            catch (Exception)
            {
                throw;
            }

            return document;
        }

        /// <summary>
        /// Snapshot of the local set with no server call; it can be empty before the first sync.
        /// </summary>
        public IList<TELVATODocument> GetDocuments()
        {
            return GetDocumentsImpl();
        }

        /// <summary>
        /// May link and run the first server sync before returning; returns null while that first
        /// sync is in progress.
        /// </summary>
        public async Task<IList<TELVATODocument>> GetDocumentsAsync()
        {
            return await GetDocumentsImplAsync();
        }

        /// <summary>
        /// Searches the local set by Id with ordinal comparison and returns null when nothing
        /// matches.
        /// </summary>
        public TELVATODocument GetDocument(string id)
        {
            lock (this)
            {
                return mDocuments.FirstOrDefault(document => string.Equals(document.Id, id));
            }
        }

        /// <summary>
        /// Any failure, including a missing key, which GetNamedString reports by throwing, keeps
        /// the previous result, so this returns the last successful check or null if none
        /// succeeded.
        /// </summary>
        public async Task<TELVATOUpdate> CheckServerAsync()
        {
            try
            {
                JsonObject infoJson = await TELVATOOnline.Instance.ServerQueryAsync();
                TELVATOUpdate updateInfo = new TELVATOUpdate();
                var minimumVersion = infoJson.GetNamedString("minimum");
                var currentVersion = infoJson.GetNamedString("current");
                var url = infoJson.GetNamedString("details_url");
                updateInfo.URL = url;
                // Both flags compare the fixed mVersion with server strings through
                // ClientVersionLess: UpdateAvailable uses the current version, UpdateRequired uses
                // the minimum.
                updateInfo.UpdateAvailable = TELVATOUtil.ClientVersionLess(mVersion, currentVersion);
                updateInfo.UpdateRequired = TELVATOUtil.ClientVersionLess(mVersion, minimumVersion);

                // Stored under the lock that UpdateAvailable and UpdateRequired read under.
                lock (this)
                {
                    mUpdateInfo = updateInfo;
                }
            }
            catch (Exception)
            {
                // This isn't a super critical thing to get.
            }

            return mUpdateInfo;
        }

        /// <summary>
        /// False until a CheckServerAsync call has succeeded.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                lock (this)
                {
                    if (mUpdateInfo != null)
                    {
                        return mUpdateInfo.UpdateAvailable;
                    }

                    return false;
                }
            }
        }

        public bool UpdateRequired
        {
            get
            {
                lock (this)
                {
                    if (mUpdateInfo != null)
                    {
                        return mUpdateInfo.UpdateRequired;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Result of one server version check; URL comes from the details_url field.
        /// </summary>
        public class TELVATOUpdate
        {
            public bool UpdateRequired = false;
            public bool UpdateAvailable = false;
            public string URL;
        }

        /// <summary>
        /// Fetches the account's documents, adds new ones to the local set, sends server-side
        /// deleted entries back for deletion, then marks the set loaded and raises DocumentsLoaded.
        /// Entries already held locally are left unchanged, and local documents missing from the
        /// server are kept.
        /// </summary>
        internal async Task LoadOnlineDocumentsAsync()
        {
            JsonArray onlineDocuments = null;

            IList<TELVATODocument> toDelete = null;
            WorkItemHandler deleteDocuments = null;
            // Set before the fetch so that a GetDocumentsAsync call during the first load returns
            // null and doesn't start a second sync.
            mLoadingDocs = true;
            try
            {
                onlineDocuments = await TELVATOOnline.Instance.AccountGetDocumentsAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed fetch ends this sync, so a later document request syncs again.
                mLoadingDocs = false;
                throw;
            }

            // Filled under the lock and sent to the server after it is released.
            toDelete = new List<TELVATODocument>();
            lock (this)
            {
                // A malformed entry only skips itself; the rest of the array is still merged.
                foreach (var onlineDocumentValue in onlineDocuments)
                {
                    try
                    {
                        JsonObject documentJson = onlineDocumentValue.GetObject();
                        TELVATODocument document = new TELVATODocument(documentJson);
                        // Set membership uses TELVATODocument equality, so a server entry that matches
                        // a local document is skipped even if its state differs.
                        if (!mDocuments.Contains(document))
                        {
                            if (document.State == TELVATODocument.TELVATODocumentState.Deleted)
                            {
                                // Clean up the server documents during the sync.
                                toDelete.Add(document);
                            }
                            else
                            {
                                mDocuments.Add(document);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Move on to next account/document.
                    }
                }
            }

            // Skipped when nothing is marked deleted, so most syncs make no delete call.
            if (toDelete.Count > 0)
            {
                if (deleteDocuments == null)
                {
                    // Errors in the delete are dropped, so the sync still finishes and raises
                    // DocumentsLoaded.
                    deleteDocuments = async delegate (IAsyncAction workItem) {
                        try
                        {
                            await TELVATOOnline.Instance.DocumentsDeleteAsync(toDelete).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // This is best effort.
                        }
                    };
                }
                // The handler is an async delegate, so the work item ends at its first await; this
                // await does not wait for the server deletion to finish.
                await ThreadPool.RunAsync(deleteDocuments).AsTask().ConfigureAwait(false);
            }

            
            mLoadingDocs = false;
            mDocsLoaded = true;
            // Records local time when the sync finished.
            mLastDocumentSync = DateTime.Now;
            NotifyDocumentsLoaded();
        }

        /// <summary>
        /// A document with an error is reported failed, which drops it from the local set, and any
        /// other is added. Already shared or published documents then go straight to
        /// ProcessShareAsync, while others are only reported as queued or started, and completion
        /// comes later through OnPublishCompleted.
        /// </summary>
        internal async Task SubmitAsync(TELVATOShare share)
        {
            if (share.Document.Error != null)
            {
                NotifyFailed(share);
            }
            else
            {
                lock (this)
                {
                    mDocuments.Add(share.Document);
                }
            }

            if (share.Document.Shared || share.Document.Published)
            {
                await share.Document.ProcessShareAsync(share);
            }
            else
            {
                // A queued or waiting document reports ShareQueued before one that is sharing can
                // report ShareStarted; a document in neither state raises no event here.
                if (mPublisher.IsQueued(share.Document) || share.Document.Waiting)
                {
                    NotifyQueued(share);
                }
                else if (share.Document.Sharing)
                {
                    NotifyStarted(share);
                }
            }
        }

        /// <summary>
        /// Passed straight to the publisher; the local set is left unchanged.
        /// </summary>
        internal void Cancel(TELVATODocument document)
        {
            mPublisher.Cancel(document);
        }

        /// <summary>
        /// Uses the stream need and password that CreateDocumentAsync stored on the document.
        /// </summary>
        internal void Republish(TELVATODocument document)
        {
            mPublisher.Publish(document, document.NeedsRWStream, document.Password);
        }

        /// <summary>
        /// The server delete runs first; if it throws, the document stays in the local set.
        /// </summary>
        internal async Task UnshareAsync(TELVATODocument document)
        {
            await TELVATOOnline.Instance.DocumentDeleteAsync(document).ConfigureAwait(false);

            lock (this)
            {
                if (mDocuments.Contains(document))
                {
                    mDocuments.Remove(document);
                }
            }
        }

        /// <summary>
        /// Stores the given account JSON through XWSDB as it is.
        /// </summary>
        internal void LoadAccount(JsonObject json)
        {
            XWSDB.Instance.UpdateAccount(json);
        }

        /// <summary>
        /// Publisher callbacks forward to the client's Share events only when the document has a
        /// share attached.
        /// </summary>
        private void OnPublishQueued(TELVATODocument document)
        {
            // No analytics - the queue is just a local queue and we report on uploads.
            if (document.GetShare() != null)
            {
                NotifyQueued(document.GetShare());
            }
        }

        private void OnPublishStarted(TELVATODocument document)
        {
            // No analytics - just passing introspection from low-level document upload to kick off
            // share analytics.
            document.NotifyStarted();
            if (document.GetShare() != null)
            {
                NotifyStarted(document.GetShare());
            }
        }

        /// <summary>
        /// async void, so the publisher doesn't wait for ProcessShareAsync, and an exception from
        /// it isn't caught here; ShareCompleted isn't raised directly here.
        /// </summary>
        private async void OnPublishCompleted(TELVATODocument document)
        {
            TELVATOShare share = document.GetShare();
            if (share != null)
            {
                await document.ProcessShareAsync(share).ConfigureAwait(false);
            }
        }

        private void OnPublishFailed(TELVATODocument document)
        {
            TELVATOShare share = document.GetShare();
            // Clears the share and records it as failed before the document's failure event and
            // then the client's are raised, so a Retry started from either listener submits it
            // again; the client's listeners still receive the share object.
            document.ClearShare();
            if (share != null) { document.SetFailedShare(share); }
            document.NotifyFailed();
            if (share != null)
            {
                NotifyFailed(share);
            }
        }

        /// <summary>
        /// Every Notify method follows this pattern: on the UI thread the handlers run before it
        /// returns; otherwise the call is posted to the main view's dispatcher, and as the method
        /// is async void the caller continues before the handlers run. Dispatch failures are
        /// dropped.
        /// </summary>
        internal async void NotifyServiceStarted()
        {
            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyServiceStartedOnUI();
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, NotifyServiceStartedOnUI);
            }
            catch (Exception)
            {
                // No further action to take if it fails.
            }
        }

        internal async void NotifyDocumentsLoaded()
        {
            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyDocumentsLoadedOnUI();
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, NotifyDocumentsLoadedOnUI);
            }
            catch (Exception)
            {
                // No further action to take if it fails.
            }
        }

        /// <summary>
        /// Each OnUI method raises its event on the UI thread and does nothing when no handler is
        /// attached.
        /// </summary>
        private void NotifyServiceStartedOnUI()
        {
            if (ServiceStarted != null)
            {
                // Sender is the client and the EventArgs carry no data; DocumentsLoaded is raised
                // the same way.
                ServiceStarted(this, new EventArgs());
            }
        }

        private void NotifyDocumentsLoadedOnUI()
        {
            if (DocumentsLoaded != null)
            {
                DocumentsLoaded(this, new EventArgs());
            }
        }

        private void NotifyErrorOnUI(TELVATOErrorAction action, TELVATOError error)
        {
            if (Error != null)
            {
                Error(action, error);
            }
        }

        private void NotifyQueuedOnUI(TELVATOShare share)
        {
            if (ShareQueued != null)
            {
                ShareQueued(share);
            }
        }

        private void NotifyStartedOnUI(TELVATOShare share)
        {
            if (ShareStarted != null)
            {
                ShareStarted(share);
            }
        }

        private void NotifyCompletedOnUI(TELVATOShare share)
        {
            if (ShareCompleted != null)
            {
                ShareCompleted(share);
            }
        }

        private void NotifyFailedOnUI(TELVATOShare share)
        {
            if (ShareFailed != null)
            {
                ShareFailed(share);
            }
        }

        /// <summary>
        /// Logs before dispatching, so the error is recorded even when no handler is attached or
        /// the dispatch fails.
        /// </summary>
        internal async void NotifyError(TELVATOErrorAction action, TELVATOError error)
        {
            TELVATOUtil.LogError(action, error);

            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyErrorOnUI(action, error);
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, () => NotifyErrorOnUI(action, error));
            }
            catch (Exception)
            {
                //  No further action if it fails.
            }
        }

        private async void NotifyQueued(TELVATOShare share)
        {
            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyQueuedOnUI(share);
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, () => NotifyQueuedOnUI(share));
            }
            catch (Exception)
            {
                // No further action if it fails.
            }
        }

        private async void NotifyStarted(TELVATOShare share)
        {
            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyStartedOnUI(share);
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, () => NotifyStartedOnUI(share));
            }
            catch (Exception)
            {
                // No further action if it fails.
            }
        }

        internal async void NotifyCompleted(TELVATOShare share)
        {
            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyCompletedOnUI(share);
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, () => NotifyCompletedOnUI(share));
            }
            catch (Exception)
            {
                // No further action if it fails.
            }
        }

        /// <summary>
        /// Logs the document's error, records the failed share on the document and drops the
        /// document from the local set, so GetDocuments stops listing it, all before ShareFailed is
        /// raised.
        /// </summary>
        internal async void NotifyFailed(TELVATOShare share)
        {
            TELVATOUtil.LogError(TELVATOErrorAction.Share, share.Document.Error);
            if (share.Document != null)
            {
                share.Document.SetFailedShare(share);
                lock (this)
                {
                    if (mDocuments.Contains(share.Document))
                    {
                        mDocuments.Remove(share.Document);
                    }
                }
            }

            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                NotifyFailedOnUI(share);
                return;
            }

            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, () => NotifyFailedOnUI(share));
            }
            catch (Exception)
            {
                // No further action if it fails.
            }
        }

        /// <summary>
        /// Yields the local snapshot when no account is loaded, after a sync or after a
        /// ServiceUnavailable error; yields null while the first sync runs; otherwise throws a
        /// TELVATOException.
        /// </summary>
        private async Task<IList<TELVATODocument>> GetDocumentsImplAsync()
        {
            // If the account doesn't exist, then we don't know yet.
            if (!XWSDB.Instance.Loaded)
            {
                return GetDocumentsImpl();
            }

            // The first sync is still running.
            if (!mDocsLoaded && mLoadingDocs)
            {
                return null;
            }

            try
            {
                // If we're not linked, then link first.
                if (XWSDB.Instance.Loaded && !TELVATOOnline.Instance.Linked)
                {
                    await TELVATOOnline.Instance.LinkAsync().ConfigureAwait(false);
                }

                // Syncs only when no sync is running and none has finished, so after the first
                // success the cached set is returned without a server call.
                if (XWSDB.Instance.Loaded && TELVATOOnline.Instance.Linked && !mLoadingDocs && !mDocsLoaded)
                {
                    await LoadOnlineDocumentsAsync();
                }
            }
            catch (TELVATOException telvatoEx)
            {
                // Only throw for unexpected exceptions.
                if (telvatoEx.Error.Type != TELVATOError.TELVATOErrorType.ServiceUnavailable)
                {
                    // Logged under DocumentRetrieval and rethrown unchanged; a ServiceUnavailable
                    // error skips this and falls through to the local snapshot.
                    TELVATOUtil.LogError(TELVATOErrorAction.DocumentRetrieval, telvatoEx.Error);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped as an Internal TELVATOException, logged and thrown;
                // a TELVATOException rethrown above is not caught again here.
                TELVATOException telvatoException = new TELVATOException(TELVATOError.TELVATOErrorType.Internal, ex);
                TELVATOUtil.LogError(TELVATOErrorAction.DocumentRetrieval, telvatoException.Error);
                throw telvatoException;
            }

            return GetDocumentsImpl();
        }
        /// <summary>
        /// A new list each call, so callers can iterate it without holding the lock while syncs and
        /// callbacks change the set.
        /// </summary>
        private IList<TELVATODocument> GetDocumentsImpl()
        {
            IList<TELVATODocument> documents = new List<TELVATODocument>();
            lock (this)
            {
                // Return a copy.
                if (mDocuments != null)
                {
                    foreach (TELVATODocument document in mDocuments)
                    {
                        documents.Add(document);
                    }
                }
            }

            return documents;
        }

        /// <summary>
        /// Maps the account's username to the author key and copies email, first and last name when
        /// present; any exception yields null instead of a user.
        /// </summary>
        internal TELVATOUser GetOwner()
        {
            JsonObject ownerObj = new JsonObject();
            TELVATOUser owner = null;
            try
            {
                JsonObject account = XWSDB.Instance.GetAccount();
                if (account.ContainsKey("username"))
                {
                    ownerObj.SetNamedValue("author", account.GetNamedValue("username"));
                }
                TELVATOUtil.SafeCopyValue(ownerObj, account, "email");
                TELVATOUtil.SafeCopyValue(ownerObj, account, "first_name");
                TELVATOUtil.SafeCopyValue(ownerObj, account, "last_name");
                owner = new TELVATOUser(ownerObj);
                // The account holder is always marked as Owner of what this client creates.
                owner.Permission = TELVATOUser.TELVATOUserPermission.Owner;
            }
            catch (Exception)
            {
                // Just return null.
            }

            return owner;
        }

        internal JsonObject GetAccount()
        {
            return XWSDB.Instance.GetAccount();
        }

        /// <summary>
        /// Rejects a null or whitespace username. For example, if the stored username is "sam" and
        /// "sam" is passed with the same email, nothing is stored or sent; "Sam" counts as a change
        /// because the comparison is ordinal.
        /// </summary>
        private async Task ConfigureImplAsync(string username, string email)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("username is not optional");
            }

            bool accountChanged = false;
            var oldUsername = UserName;
            var oldEmail = Email;
            // Changes go into a copy of the stored account JSON, so nothing is written until the
            // branch below.
            var newAccount = GetAccount();
            if (username != null)
            {
                newAccount.SetNamedValue("username", JsonValue.CreateStringValue(username));
            }
            if (email != null)
            {
                newAccount.SetNamedValue("email", JsonValue.CreateStringValue(email));
            }

            // A change to either the username or the email counts; when neither changed nothing is
            // stored or sent.
            accountChanged = !string.Equals(oldUsername, username) || !string.Equals(oldEmail, email);
            if (accountChanged)
            {
                // With an account loaded the change is sent through AccountUpdateAsync and not
                // written locally here; without one it is only stored through XWSDB.
                if (XWSDB.Instance.Loaded)
                {
                    await TELVATOOnline.Instance.AccountUpdateAsync(newAccount).ConfigureAwait(false);
                }
                else
                {
                    XWSDB.Instance.UpdateAccount(newAccount);
                }
            }
        }

        /// <summary>
        /// Creates the "shared" subfolder of the app's temporary folder on first use and opens it
        /// on later calls.
        /// </summary>
        internal async Task<StorageFolder> GetTELVATOFolderAsync()
        {
            StorageFolder folder = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync("shared", CreationCollisionOption.OpenIfExists).AsTask().ConfigureAwait(false);
            return folder;
        }

        /// <summary>
        /// extension must not be null. A leading dot is added when it is missing: "pdf" becomes
        /// ".pdf", ".pdf" stays, and "x.pdf" becomes ".x.pdf".
        /// </summary>
        internal async Task<StorageFile> GetTempFileAsync(string extension)
        {
            if (extension.IndexOf(".") != 0)
            {
                extension = "." + extension;
            }

            StorageFolder folder = await TELVATOClient.Instance.GetTELVATOFolderAsync().ConfigureAwait(false);
            string filename = "temp" + extension;
            // GenerateUniqueName picks a different name when a temp file with this extension
            // already exists, so each call returns a new file.
            var file = await folder.CreateFileAsync(filename, CreationCollisionOption.GenerateUniqueName).AsTask().ConfigureAwait(false);
            return file;
        }
    }
}
