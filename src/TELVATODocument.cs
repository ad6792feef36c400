/*
 * Holds a shareable document as a JSON object (mData), which is built locally from a picked file
 * or received from the server, and tracks its share state, progress and collaborators. A share is
 * submitted through TELVATOClient and later comes back through ProcessShareAsync. A document with
 * no collaborators loaded is first finalized on the server with the owner, and every document then
 * applies collaborator removals and updates and adds recipients. The Notify methods set the state
 * under the document's lock and raise the matching event on the UI dispatcher. Collaborators are
 * kept as raw JSON in mCollaborators and are wrapped in new TELVATOUser objects whenever they are
 * read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;

namespace TELVATO
{
    /// <summary>
    /// Defines a XodWebService document.
    /// </summary>
    public class TELVATODocument
    {
        /// <summary>
        /// Defines XodWebService document state.
        /// </summary>
        public enum TELVATODocumentState
        {
            /// <summary>
            /// Pending share.
            /// </summary>
            Pending = 0,
            /// <summary>
            /// Sharing.
            /// </summary>
            Sharing = 1,
            /// <summary>
            /// Shared.
            /// </summary>
            Shared = 2,
            /// <summary>
            /// Canceled.
            /// </summary>
            Canceled = 3,
            /// <summary>
            /// Failed.
            /// </summary>
            Failed = 4,
            /// <summary>
            /// Waiting in queue.
            /// </summary>
            Waiting = 5,
            /// <summary>
            /// Deleted on the server.
            /// </summary>
            Deleted = 6,
        }

        /// <summary>
        /// Defines the XodWebService document event delegate.
        /// </summary>
        /// <param name="document">The document the event is associated with.</param>
        public delegate void TELVATODocumentEvent(TELVATODocument document);
        
        /// <summary>
        /// Fires when a document has started being shared.
        /// </summary>
        public event TELVATODocumentEvent ShareStarted
        {
            add { mShareStarted += value; }
            remove { mShareStarted -= value; }
        }
        /// <summary>
        /// Backing delegate for ShareStarted. The Notify methods invoke it only on the UI thread,
        /// through NotifyStartedOnUI.
        /// </summary>
        private TELVATODocumentEvent mShareStarted;
        /// <summary>
        /// Fires when a document share has made progress.
        /// </summary>
        public event TELVATODocumentEvent ShareProgress
        {
            add { mShareProgress += value; }
            remove { mShareProgress -= value; }
        }
        private TELVATODocumentEvent mShareProgress;
        /// <summary>
        /// Fires when a document share has completed successfully.
        /// </summary>
        public event TELVATODocumentEvent ShareCompleted
        {
            add { mShareCompleted += value; }
            remove { mShareCompleted -= value; }
        }
        private TELVATODocumentEvent mShareCompleted;
        /// <summary>
        /// Fires when a document has failed to share.
        /// </summary>
        public event TELVATODocumentEvent ShareFailed
        {
            add { mShareFailed += value; }
            remove { mShareFailed -= value; }
        }
        private TELVATODocumentEvent mShareFailed;

        /// <summary>
        /// Defines XodWebService document progress.
        /// </summary>
        public class TELVATODocumentProgress
        {
            /// <summary>
            /// Share of the Overall percentage given to conversion. The remaining 25 points come
            /// from the upload.
            /// </summary>
            private const int sConversionRatio = 75;

            private int mConversionProgress;
            private ulong mTotalBytesToSend;
            /// <summary>
            /// Latest cumulative byte count for each upload type. A new report for a type replaces
            /// its earlier count and is not added to it.
            /// </summary>
            private Dictionary<string, ulong> mBytesSent;

            /// <summary>
            /// Starts at zero conversion and zero total bytes, so Overall reports 0 until updates
            /// arrive.
            /// </summary>
            internal TELVATODocumentProgress()
            {
                mConversionProgress = 0;
                mTotalBytesToSend = 0;
                mBytesSent = new Dictionary<string, ulong>();
            }

            /// <summary>
            /// Gets the document's total upload progress.
            /// </summary>
            public ulong Overall
            {
                get
                {
                    lock (this)
                    {
                        ulong retVal = 0;
                        // Conversion fills 0 to 75 points. For example, conversion at 40 gives
                        // floor(75 * 40 / 100.0) = 30.
                        retVal += (ulong)Math.Floor(sConversionRatio * mConversionProgress / 100.0);
                        // With no total set, the upload part is skipped, which also avoids
                        // dividing by zero.
                        if (mTotalBytesToSend > 0)
                        {
                            ulong dataTotalAmount = 100 - sConversionRatio;
                            ulong dataSentAmount = 0;
                            foreach (ulong amt in mBytesSent.Values) { dataSentAmount += amt; }
                            // Sums every type's bytes and scales the sum into 25 points. For
                            // example, total 1000 with xod 300 and thumb 100 gives floor(25 * 0.4)
                            // = 10, so with conversion at 40 the Overall value is 40.
                            retVal += (ulong)Math.Floor(dataTotalAmount * ((double)(dataSentAmount) / mTotalBytesToSend));
                        }
                        return retVal;
                    }
                }
            }
            
            /// <summary>
            /// Returns true only when the value actually changed, so repeated identical reports
            /// raise no progress event.
            /// </summary>
            internal bool UpdateConversion(int progress)
            {
                lock (this)
                {
                    bool retVal = (progress != mConversionProgress);
                    mConversionProgress = progress;
                    return retVal;
                }
            }
            
            /// <summary>
            /// Returns true only when the whole-number Overall value moves. With a total of 1000
            /// bytes, the upload part steps once per 40 bytes, and smaller gains raise no event.
            /// </summary>
            internal bool UpdateUpload(ulong bytesSent, string type)
            {
                lock (this)
                {
                    // Monitor locks are reentrant, so reading Overall while this lock is held does
                    // not block.
                    ulong old = Overall;
                    mBytesSent[type] = bytesSent;
                    ulong update = Overall;
                    return old != update;
                }
            }
            
            /// <summary>
            /// Sets the denominator for the upload part. Until it is set, upload reports change no
            /// Overall value.
            /// </summary>
            internal void SetTotalBytesToUpload(ulong totalBytesToSend)
            {
                lock (this)
                {
                    mTotalBytesToSend = totalBytesToSend;
                }
            }
        }
        
        /// <summary>
        /// Starts as Pending, Shared or Deleted in Init. The Notify methods and the internal setter
        /// change it afterwards.
        /// </summary>
        private TELVATODocumentState mState;
        /// <summary>
        /// Gets the document's state.
        /// </summary>
        public TELVATODocumentState State
        {
            get { lock (this) { return mState; } }
            internal set { lock (this) { mState = value; } }
        }
        /// <summary>
        /// Gets a value indicating whether the document is sharing.
        /// </summary>
        public bool Sharing
        {
            // A document counts as sharing both while it is in progress and after it is done.
            // Waiting and Pending do not count.
            get { lock (this) { return (TELVATODocumentState.Sharing == State) || (TELVATODocumentState.Shared == State); } }
        }
        /// <summary>
        /// Gets a value indicating whether the document is shared.
        /// </summary>
        public bool Shared
        {
            get { lock (this) { return (TELVATODocumentState.Shared == State); } }
        }
        /// <summary>
        /// Gets a value indicating whether the document is waiting.
        /// </summary>
        public bool Waiting
        {
            get { lock (this) { return (TELVATODocumentState.Waiting == State); } }
        }
        /// <summary>
        /// Gets a value indicating whether the document good.
        /// </summary>
        public bool Good
        {
            // Pending, Sharing, Shared, Waiting and Deleted all count as good. Only Failed and
            // Canceled do not.
            get { lock (this) { return (TELVATODocumentState.Failed != State) && !(TELVATODocumentState.Canceled == State); } }
        }

        /// <summary>
        /// Gets the document thumbnail Uri.
        /// </summary>
        public string ThumbUri
        {
            // The download thumbnail is preferred and returned as stored. The upload thumbnail is
            // returned only up to its first "?", so its query string is dropped. Any JSON error,
            // such as a key that holds no string, gives null.
            get {
                try
                {
                    if (mData.ContainsKey("download_resources"))
                    {
                        JsonObject retVal = mData.GetNamedObject("download_resources");
                        return retVal.GetNamedString("thumb");
                    }
                    if (mData.ContainsKey("upload_resources"))
                    {
                        JsonObject retVal = mData.GetNamedObject("upload_resources");
                        string uri = retVal.GetNamedString("thumb");
                        int idx = uri.IndexOf("?");
                        if (idx > -1) { uri = uri.Substring(0, idx); }
                        return uri;
                    }
                }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Gets the collaborator URL for this document.
        /// </summary>
        public string PrivateURL
        {
            get
            {
                // The owner is found only after collaborators have been loaded. Before that, and
                // when no collaborator is marked as owner, the result is null.
                TELVATOUser owner = Owner;
                if (null != owner)
                {
                    JsonObject json = owner.GetJson();
                    string url = json.GetNamedString("collaboration_url");
                    return url;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the public URL for this document.
        /// </summary>
        public string PublicURL
        {
            get
            {
                lock (this)
                {
                    // share_url is present only in server JSON that carries it. Locally created
                    // documents return null.
                    if (mData.ContainsKey("share_url"))
                    {
                        string url = mData.GetNamedString("share_url");
                        return url;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the user's email notification settings for this document.
        /// </summary>
        public TELVATOUser.TELVATOUserEmailNotification EmailNotification
        {
            get { lock (this) { return Owner.EmailNotification; } }
        }

        /// <summary>
        /// Gets the document filename.
        /// </summary>
        public string Filename { get { lock (this) { return mData.GetNamedString("filename"); } } }
        /// <summary>
        /// Created in Init and replaced on every Init call. The Progress getter reads it without
        /// locking because the reference changes only then.
        /// </summary>
        private TELVATODocumentProgress mProgress;
        /// <summary>
        /// Gets the document progress.
        /// </summary>
        public TELVATODocumentProgress Progress { get { return mProgress; } }
        /// <summary>
        /// Gets the document identifier.
        /// </summary>
        public string Id { get { lock (this) { return mData.ContainsKey("id") ? mData.GetNamedString("id") : null; } } }
        /// <summary>
        /// Gets a value indicating whether the document is online.
        /// </summary>
        public bool IsOnline { get { return !string.IsNullOrEmpty(Id); } }
        /// <summary>
        /// Gets the document unique identifier.
        /// </summary>
        public string Uuid { get { lock (this) { return mData.GetNamedString("source_fingerprint"); } } }
        /// <summary>
        /// Set to the failure's error by ProcessNewDocumentAsync and cleared by RetryAsync.
        /// </summary>
        private TELVATOError mError = null;
        /// <summary>
        /// Gets the document error.
        /// </summary>
        public TELVATOError Error { get { lock (this) { return mError; } } }
        internal void SetError(TELVATOError error)
        {
            lock (this) { mError = error; }
        }
        
        /// <summary>
        /// Gets the collaborators.
        /// </summary>
        public IList<TELVATOUser> Users { get { return GetUsersImpl(); } }
        
        /// <summary>
        /// Used for a file that has not yet reached the server. It gets a fresh GUID as its
        /// fingerprint, which Uuid, Equals and GetHashCode rely on. The file name serves as both
        /// the filename and the title.
        /// </summary>
        internal TELVATODocument(StorageFile file)
        {
            mFile = file;
            mData = new JsonObject();
            mData.SetNamedValue("source_fingerprint", JsonValue.CreateStringValue(GenerateUniqueID()));
            mData.SetNamedValue("filename", JsonValue.CreateStringValue(file.Name));
            mData.SetNamedValue("title", JsonValue.CreateStringValue(file.Name));
            
            // Init must run after mData is filled, because it reads the state key from it.
            Init();
        }
        /// <summary>
        /// Passes incoming JSON to TELVATOUtil.SafeUpdateJson together with the existing mData,
        /// whereas SetJson replaces mData outright.
        /// </summary>
        internal void updateJson(JsonObject json)
        {
            TELVATOUtil.SafeUpdateJson(mData, json);
        }
        /// <summary>
        /// Used for server JSON. The object is kept as is, so its id, state and resource URLs feed
        /// the properties directly.
        /// </summary>
        internal TELVATODocument(JsonObject json)
        {
            mData = json;
            Init();
        }
        /// <summary>
        /// Resets every per-document field. Leaving mCollaborators null makes the first
        /// ProcessShareAsync take the new-document path.
        /// </summary>
        private void Init()
        {
            mPublished = false;
            mGetUsersTask = null;
            mState = TELVATODocumentState.Pending;
            // A document built from server JSON whose state is "active" (compared ignoring case)
            // starts as Shared, and one whose state is "deleted" as Deleted. Every other document
            // starts as Pending.
            if (hasState("active")) { mState = TELVATODocumentState.Shared; }
            else if (hasState("deleted")) { mState = TELVATODocumentState.Deleted; }
            mProgress = new TELVATODocumentProgress();
            mCollaborators = null;
        }
        /// <summary>
        /// Returns false when mData is null, when it has no state key, or when the state differs
        /// from the expected value.
        /// </summary>
        private bool hasState(string expected)
        {
            if (null != mData && mData.ContainsKey("state"))
            {
                string state = mData.GetNamedString("state");
                if (state.Equals(expected, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Set only by the file constructor. Documents built from JSON keep it null.
        /// </summary>
        private StorageFile mFile;
        internal StorageFile File { get { return mFile; } }
        internal bool NeedsRWStream { get; set; }
        internal string Password { get; set; }

        /// <summary>
        /// Read by RetryAsync, which sends a document that is not published back through
        /// TELVATOClient.Republish.
        /// </summary>
        private bool mPublished;
        internal bool Published { get { lock (this) { return mPublished; } } set { lock (this) { mPublished = value; } } }

        /// <summary>
        /// These three URLs read upload_resources, so they can only be used once server JSON
        /// containing it has been set.
        /// </summary>
        internal string UploadXodUrl { get { lock (this) { JsonObject urls = mData.GetNamedObject("upload_resources"); return urls.GetNamedString("xod"); } } }
        internal string UploadXfdfUrl { get { lock (this) { JsonObject urls = mData.GetNamedObject("upload_resources"); return urls.GetNamedString("xfdf"); } } }
        internal string UploadThumbUrl { get { lock (this) { JsonObject urls = mData.GetNamedObject("upload_resources"); return urls.GetNamedString("thumb"); } } }

        /// <summary>
        /// Raw collaborator JSON, the owner included. A null value means the collaborators were
        /// never loaded or created, and ProcessShareAsync uses that to pick the new-document path.
        /// </summary>
        private HashSet<JsonObject> mCollaborators;

        private TELVATOUser Owner
        {
            get
            {
                lock (this)
                {
                    if (null != mCollaborators)
                    {
                        foreach (JsonObject json in mCollaborators)
                        {
                            // A new TELVATOUser is built for each entry, so the caller gets a separate
                            // wrapper and not the stored JSON object. The first entry marked as
                            // owner wins.
                            TELVATOUser user = new TELVATOUser(json);
                            if (user.Owner) { return user; }
                        }
                    }
                }
                return null;
            }
        }

        private JsonObject mData;
        internal void SetJson(JsonObject json) { lock (this) { mData = json; } }

        /// <summary>
        /// The share is cleared in every outcome, so GetShare returns null once processing ends,
        /// even after a failure.
        /// </summary>
        internal async Task ProcessShareAsync(TELVATOShare share)
        {
            try
            {
                // A document with no collaborators has not been finalized on the server yet, so it
                // is set up first.
                if (null == mCollaborators) { await ProcessNewDocumentAsync(share).ConfigureAwait(false); }
                else { await ProcessExistingDocumentAsync(share, false).ConfigureAwait(false); }
            }
            finally { ClearShare(); }
        }

        /// <summary>
        /// Runs the collaborator updates only after the document has been finalized and its
        /// completion has been announced.
        /// </summary>
        private async Task ProcessNewDocumentAsync(TELVATOShare share)
        {
            TELVATOException err = null;
            try { await FinalizeNewDocAsync(share).ConfigureAwait(false); }
            catch (TELVATOException ex) { err = ex; }
            catch (Exception ex) { err = new TELVATOException(TELVATOError.TELVATOErrorType.Internal, ex); }
            if (null != err)
            {
                SetError(err.Error);
                // The document's own failure event and the client's failure notice are both
                // raised, and the collaborator processing below is skipped. The share is recorded as
                // failed first, so a Retry from the document's listener submits it again.
                SetFailedShare(share);
                NotifyFailed();
                TELVATOClient.Instance.NotifyFailed(share);
                return;
            }
            NotifyCompleted();
            // Passing true makes the client announce the share as completed once the recipients
            // are processed.
            await ProcessExistingDocumentAsync(share, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Works in two phases. A failure while applying removals and updates is reported as a
        /// CollaboratorUpdate error and skips the recipients. A failure while adding recipients
        /// marks the share as failed.
        /// </summary>
        private async Task ProcessExistingDocumentAsync(TELVATOShare share, bool notifyShare)
        {
            TELVATOException err = null;
            try { await ProcessChangesAsync(share).ConfigureAwait(false); }
            catch (TELVATOException ex) { err = ex; }
            catch (Exception ex) { err = new TELVATOException(TELVATOError.TELVATOErrorType.Internal, ex); }
            // The error is tied to the share's document so that listeners can tell which document
            // it concerns.
            if (null != err) 
            {
                err.Error.Document = share.Document;
                TELVATOClient.Instance.NotifyError(TELVATOClient.TELVATOErrorAction.CollaboratorUpdate, err.Error);
                return; 
            }

            try { await ProcessRecipientsAsync(share).ConfigureAwait(false); }
            catch (TELVATOException ex) { err = ex; }
            catch (Exception ex) { err = new TELVATOException(TELVATOError.TELVATOErrorType.Internal, ex); }
            // The client's completion notice is sent only for the new-document path. Existing
            // documents report only failures here.
            if (null != err) { TELVATOClient.Instance.NotifyFailed(share); }
            else if (notifyShare) { TELVATOClient.Instance.NotifyCompleted(share); }
        }

        /// <summary>
        /// The owner is added on the server before the local collaborator set is created. If that
        /// call throws, mCollaborators stays null and the next share takes the new-document path
        /// again.
        /// </summary>
        private async Task FinalizeNewDocAsync(TELVATOShare share)
        {
            TELVATOUser user = TELVATOClient.Instance.GetOwner();
            await TELVATOOnline.Instance.DocumentUserAddAsync(this, user).ConfigureAwait(false);

            lock (this)
            {
                mCollaborators = new HashSet<JsonObject>();
                mCollaborators.Add(user.GetJson());
            }

            // Runs after the owner entry is in place. If it fails, mCollaborators is already set,
            // so later shares treat the document as existing.
            await TELVATOOnline.Instance.DocumentUpdateAsync(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Each recipient is added on the server before its JSON joins mCollaborators. A failure
        /// partway through keeps the recipients already added.
        /// </summary>
        private async Task ProcessRecipientsAsync(TELVATOShare share)
        {
            TELVATOUser docOwner = Owner;
            string clientEmail = TELVATOClient.Instance.Email;

            // The email check needs both the client email and the recipient email to be non-blank,
            // and it ignores case.
            foreach (TELVATOUser recipient in share.Recipients)
            {
                // do not process email-only owner
                if (!string.IsNullOrWhiteSpace(clientEmail) &&
                    !string.IsNullOrWhiteSpace(recipient.Email) &&
                    string.Equals(recipient.Email, clientEmail, StringComparison.OrdinalIgnoreCase))
                {
                    // The owner is not added again. Instead the recipient takes the owner's JSON,
                    // so it is counted as the owner.
                    recipient.SetJson(docOwner.GetJson());
                    continue;
                }

                await TELVATOOnline.Instance.DocumentUserAddAsync(this, recipient).ConfigureAwait(false);
                lock (this) { mCollaborators.Add(recipient.GetJson()); }
            }

            // The email request is sent whenever the share lists any recipients, including when
            // the only recipient was the owner.
            if (share.Recipients.Count > 0)
            {
                JsonObject json = share.GetEmailJson();
                await TELVATOOnline.Instance.DocumentEmailAsync(this, json).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removals run before updates. Each server call comes before the matching local change, so
        /// mCollaborators only reflects calls that succeeded.
        /// </summary>
        private async Task ProcessChangesAsync(TELVATOShare share)
        {
            // Local entries are removed by matching their "id" value against the removed user's
            // Id.
            foreach (TELVATOUser removed in share.Removed)
            {
                await TELVATOOnline.Instance.DocumentUserDeleteAsync(this, removed).ConfigureAwait(false);
                lock (this) { TELVATOUtil.RemoveObject(mCollaborators, removed.Id, "id"); }
            }

            IList<TELVATOUser> updated = share.Updated;
            TELVATOUser owner = this.Owner;
            // The owner is always appended with the share's notification setting, so that setting
            // is sent to the server on every share.
            owner.EmailNotification = share.EmailNotification;
            updated.Add(owner);

            foreach (TELVATOUser update in updated)
            {
                await TELVATOOnline.Instance.DocumentUserUpdateAsync(this, update).ConfigureAwait(false);
                // Removing by id before adding keeps one entry per collaborator and replaces any
                // earlier JSON for that user.
                lock (this) { TELVATOUtil.RemoveObject(mCollaborators, update.Id, "id"); mCollaborators.Add(update.GetJson()); }
            }
        }

        /// <summary>
        /// Stores the share before it goes to the client, so GetShare and GetEmailNotificationAsync
        /// can see it while it is processed.
        /// </summary>
        internal async Task SubmitAsync(TELVATOShare share)
        {
            lock (this) { mShare = share; }
            await TELVATOClient.Instance.SubmitAsync(share).ConfigureAwait(false);
        }
        private TELVATOShare mShare;
        internal TELVATOShare GetShare() { lock (this) { return mShare; } }
        internal void ClearShare() { lock (this) { mShare = null; } }
        // The last share reported as failed, which Retry submits again.
        private TELVATOShare mFailedShare;
        internal void SetFailedShare(TELVATOShare share) { lock (this) { mFailedShare = share; } }

        /// <summary>
        /// Determines whether the specified object refers to the same document.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Besides other documents, a string is compared as a fingerprint, and a TELVATOCommand
            // is compared through its Document.
            if (this == obj) { return true; }
            string uuid = obj as string;
            if (null != uuid) { return compareUuid(uuid); }
            TELVATODocument document = obj as TELVATODocument;
            if (null != document) { return compareTELVATODocument(document); }
            TELVATOCommand command = obj as TELVATOCommand;
            if (null != command) { return compareTELVATODocument(command.Document); }
            return base.Equals(obj);
        }

        /// <summary>
        /// Case-sensitive comparison of the fingerprints.
        /// </summary>
        private bool compareUuid(string uuid)
        {
            return Uuid.Equals(uuid);
        }

        private bool compareTELVATODocument(TELVATODocument other)
        {
            return compareUuid(other.Uuid);
        }

        /// <summary>
        /// Gets the hash code of the document.
        /// </summary>
        public override int GetHashCode()
        {
            // Uses only Uuid, which matches Equals for documents. For example, a Uuid hash of h
            // gives 31 * 45 + h = 1395 + h.
            int hash = 45;
            hash = 31 * hash + Uuid.GetHashCode();
            return hash;
        }
        
        /// <summary>
        /// Share.
        /// </summary>
        public TELVATOShare Share() { return new TELVATOShare(this); }

        /// <summary>
        /// Stops sharing.
        /// </summary>
        public void Cancel()
        {
            // Drops the pending share before the client is asked to cancel.
            lock (this) { mShare = null; }
            TELVATOClient.Instance.Cancel(this);
        }

        /// <summary>
        /// Retries failed share.
        /// </summary>
        public void Retry()
        {
            // Runs in the background without being awaited. Failures are therefore reported
            // through NotifyError with the Share action and this document attached, not thrown to
            // the caller.
            Task.Run(async () =>
                {
                    try { await RetryAsync(); }
                    catch (TELVATOException error) { error.Error.Document = this; TELVATOClient.Instance.NotifyError(TELVATOClient.TELVATOErrorAction.Share, error.Error); }
                    catch (Exception ex) { TELVATOError error = new TELVATOError(TELVATOError.TELVATOErrorType.Internal, ex); error.Document = this; TELVATOClient.Instance.NotifyError(TELVATOClient.TELVATOErrorAction.Share, error); }
                });
        }

        /// <summary>
        /// Retries failed share: its error cleared, a document that is not published goes through
        /// the publisher again, and the share that failed is submitted again.
        /// </summary>
        public async Task RetryAsync()
        {
            TELVATOShare share;
            lock (this) { share = mFailedShare; mFailedShare = null; }
            SetError(null);
            if (!Published) { TELVATOClient.Instance.Republish(this); }
            if (null != share) { await SubmitAsync(share).ConfigureAwait(false); }
        }

        /// <summary>
        /// Unshare the document.
        /// </summary>
        public void UnShare()
        {
            // Also runs without being awaited. Failures are reported with the DocumentUpdate
            // action.
            Task.Run(async () =>
                {
                    try { await UnShareAsync(); }
                    catch (TELVATOException error) { error.Error.Document = this; TELVATOClient.Instance.NotifyError(TELVATOClient.TELVATOErrorAction.DocumentUpdate, error.Error); }
                    catch (Exception ex) { TELVATOError error = new TELVATOError(TELVATOError.TELVATOErrorType.Internal, ex); error.Document = this; TELVATOClient.Instance.NotifyError(TELVATOClient.TELVATOErrorAction.DocumentUpdate, error); }
                });
        }

        /// <summary>
        /// Unshare the document.
        /// </summary>
        public async Task UnShareAsync()
        {
            // Cancels any pending share first, so the unshare request is not followed by a share
            // still in progress.
            Cancel();
            await TELVATOClient.Instance.UnshareAsync(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the users collaborating on this document.
        /// </summary>
        /// <returns>Document users.</returns>
        public async Task<IList<TELVATOUser>> GetUsersAsync()
        {
            return await GetUsersAsync(false).ConfigureAwait(false);
        }

        /// <summary>
        /// The collaborator fetch in progress. It is shared so that concurrent requests start only
        /// one server call.
        /// </summary>
        private Task<JsonArray> mGetUsersTask = null;
        /// <summary>
        /// Only the caller that creates the task awaits it and stores the result. A concurrent
        /// caller finds the task running and returns the current collaborators at once, which may
        /// be null. Without refresh, collaborators that are already loaded are returned with no
        /// server call.
        /// </summary>
        private async Task<IList<TELVATOUser>> GetUsersAsync(bool refresh)
        {
            bool start = false;
            lock (this)
            {
                // A forced refresh still does not start a second fetch while one is running.
                if (refresh || (null == mCollaborators))
                {
                    if (null == mGetUsersTask)
                    {
                        start = true;
                        mGetUsersTask = TELVATOOnline.Instance.DocumentGetUsersAsync(this);
                    }
                }
            }
            // Errors are logged as CollaboratorRetrieval and rethrown. Non-TELVATO errors are
            // wrapped as Internal. The task is cleared in every outcome so that a later call can
            // fetch again.
            if (start)
            {
                try
                {
                    JsonArray json = await mGetUsersTask.ConfigureAwait(false);
                    lock (this) { mCollaborators = TELVATOUtil.FromJsonArray(json); }
                }
                catch (TELVATOException ex) { TELVATOUtil.LogError(TELVATOClient.TELVATOErrorAction.CollaboratorRetrieval, ex.Error); throw; }
                catch (Exception ex) { TELVATOException xex = new TELVATOException(TELVATOError.TELVATOErrorType.Internal, ex); TELVATOUtil.LogError(TELVATOClient.TELVATOErrorAction.CollaboratorRetrieval, xex.Error); throw xex; }
                finally { mGetUsersTask = null; }
            }
            // Returns the cached list when no fetch was started here, which may still be null.
            return GetUsersImpl();
        }

        /// <summary>
        /// Gets the users' email notification setting.
        /// </summary>
        /// <returns>Email notification setting.</returns>
        public async Task<TELVATOUser.TELVATOUserEmailNotification> GetEmailNotificationAsync()
        {
            TELVATOShare share = GetShare();
            if (null != share) { return share.EmailNotification; }

            // A fresh fetch is forced while the cached collaborators stay, so a share being
            // processed or another request meanwhile still sees them, and a failed fetch leaves
            // them as they were. With no owner in the result this would throw.
            try { await GetUsersAsync(true).ConfigureAwait(false); }
            catch (TELVATOException ex) { TELVATOUtil.LogError(TELVATOClient.TELVATOErrorAction.CollaboratorRetrieval, ex.Error); throw; }
            catch (Exception ex) { TELVATOException xex = new TELVATOException(TELVATOError.TELVATOErrorType.Internal, ex); TELVATOUtil.LogError(TELVATOClient.TELVATOErrorAction.CollaboratorRetrieval, xex.Error); throw xex; }
            // Returns Off when the collaborators could not be loaded at all.
            return (null != mCollaborators) ? Owner.EmailNotification : TELVATOUser.TELVATOUserEmailNotification.Off;
        }

        /// <summary>
        /// Returns only the collaborators who are not owners, each wrapped in a new TELVATOUser.
        /// The result is null when nothing is loaded and an empty list when only the owner exists.
        /// An entry that fails to convert is skipped.
        /// </summary>
        internal IList<TELVATOUser> GetUsersImpl()
        {
            if (null == mCollaborators) { return null; }
            List<TELVATOUser> users = new List<TELVATOUser>();
            lock (this)
            {
                foreach (JsonObject json in mCollaborators)
                {
                    try
                    {
                        // json.GetObject() turns the stored entry into a JsonObject before the
                        // user is built from it.
                        TELVATOUser user = new TELVATOUser(json.GetObject());
                        if (!user.Owner) { users.Add(user); }
                    }
                    catch (Exception) { continue; }
                }
            }
            return users;
        }

        /// <summary>
        /// Sets the state before dispatching, so handlers see Sharing. The handler runs on the UI
        /// thread and is called directly when the caller is already on it. Dispatcher errors are
        /// swallowed because this is async void.
        /// </summary>
        internal async void NotifyStarted()
        {
            lock (this) { mState = TELVATODocumentState.Sharing; }
            // Requires the application's main view to have a window with a dispatcher.
            var threadAccess = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess;
            if (!threadAccess) 
            {
                try { await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, NotifyStartedOnUI); }
                catch (Exception) { }
            }
            else
            { 
                NotifyStartedOnUI();
            }
        }
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        private void NotifyStartedOnUI()
        {
            if (null != mShareStarted) { mShareStarted.Invoke(this); }
        }
        
        /// <summary>
        /// Raises progress only when the conversion value changes.
        /// </summary>
        internal void NotifyProgressConversion(int progress)
        {
            if (mProgress.UpdateConversion(progress))
            {
                NotifyProgress();
            }
        }

        /// <summary>
        /// Raises progress only when the whole-number Overall percentage changes.
        /// </summary>
        internal void NotifyProgressUpload(ulong bytesSent, string type)
        {
            if (mProgress.UpdateUpload(bytesSent, type))
            {
                NotifyProgress();
            }
        }

        /// <summary>
        /// Every progress event also puts the document back into the Sharing state.
        /// </summary>
        internal async void NotifyProgress()
        {
            lock (this) { mState = TELVATODocumentState.Sharing; }
            var threadAccess = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess;
            if (!threadAccess) 
            {
                try { await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, NotifyProgressOnUI); }
                catch (Exception) { }
            }
            else
            { 
                NotifyProgressOnUI();
            }
        }
        private void NotifyProgressOnUI()
        {
            if (null != mShareProgress) { mShareProgress.Invoke(this); }
        }

        /// <summary>
        /// Sets Shared before raising ShareCompleted on the UI thread. ProcessNewDocumentAsync
        /// calls it before any collaborators are added.
        /// </summary>
        internal async void NotifyCompleted()
        {
            lock (this) { mState = TELVATODocumentState.Shared; }
            var threadAccess = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess;
            if (!threadAccess) 
            {
                try { await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, NotifyCompletedOnUI); }
                catch (Exception) { }
            }
            else
            { 
                NotifyCompletedOnUI();
            }
        }
        private void NotifyCompletedOnUI()
        {
            if (null != mShareCompleted) { mShareCompleted.Invoke(this); }
        }
        
        /// <summary>
        /// Sets Failed, which makes Good false, then raises ShareFailed on the UI thread.
        /// </summary>
        internal async void NotifyFailed()
        {
            lock (this) { mState = TELVATODocumentState.Failed; }
            var threadAccess = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess;
            if (!threadAccess) 
            {
                try { await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, NotifyFailedOnUI); }
                catch (Exception) { }
            }
            else
            { 
                NotifyFailedOnUI();
            }
        }
        private void NotifyFailedOnUI()
        {
            if (null != mShareFailed) { mShareFailed.Invoke(this); }
        }
        
        /// <summary>
        /// Sets the Waiting state and then raises the ShareProgress listeners, because no separate
        /// event exists for waiting.
        /// </summary>
        internal async void NotifyWaiting()
        {
            lock (this) { mState = TELVATODocumentState.Waiting; }
            var threadAccess = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess;
            if (!threadAccess) 
            {
                try { await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, NotifyProgressOnUI); }
                catch (Exception) { }
            }
            else
            {
                NotifyProgressOnUI();
            }
        }

        internal void UpdateConversionProgress(uint prog)
        {
        }

        /// <summary>
        /// A new GUID string, which serves as the fingerprint of a locally created document.
        /// </summary>
        private static string GenerateUniqueID()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Copies only the fingerprint, filename and title, the three fields the file constructor
        /// sets.
        /// </summary>
        internal JsonObject GetDocumentCreateJson()
        {
            JsonObject json = new JsonObject();
            json.SetNamedValue("source_fingerprint", mData.GetNamedValue("source_fingerprint"));
            json.SetNamedValue("filename", mData.GetNamedValue("filename"));
            json.SetNamedValue("title", mData.GetNamedValue("title"));
            return json;
        }

        /// <summary>
        /// Sets the denominator used for the upload part of Progress.Overall.
        /// </summary>
        internal void SetTotalBytesToUpload(ulong totalBytesToUpload)
        {
            Progress.SetTotalBytesToUpload(totalBytesToUpload);
        }
    }
}
