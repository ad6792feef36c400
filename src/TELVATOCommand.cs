using System;
using System.Linq;
using Windows.Storage;

namespace TELVATO
{
    // This class represents a command object that gets passed back and forth from the
    // document through threads to the client.  This class encapsulates the notion of
    // a document being loaded and converted from PDF into XOD and all the intermediate
    // steps that go along with that.
    internal class TELVATOCommand
    {
        internal TELVATOCommand(TELVATODocument document, string password)
        {
            this.Document = document;
            mCancelled = false;
            this.Password = password;
            this.Requeue = false;
            this.Error = null;
        }

        internal TELVATODocument Document {get; set;}

        internal StorageFile XodPath {get; set;}
        internal StorageFile XFDFPath {get; set;}
        internal StorageFile ThumbPath {get; set;}
        
        internal string Password {get; set;}
        internal bool Requeue {get; set;}
        internal bool NeedsStream {get; set;}

        internal TELVATOError Error
        {
            get
            {
                // Error is not held by the command; reads and writes go straight through to the
                // document, so commands sharing a document share one error.
                return this.Document.Error;
            }

            set
            {
                this.Document.SetError(value);
            }
        }

        internal bool Cancelled
        {
            get
            {
                // Cancel may be called from another thread while a worker reads this flag, so both
                // sides take the same lock.
                lock (this)
                {
                    return mCancelled;
                }
            }
        }

        internal void Cancel()
        {
            lock (this)
            {
                mCancelled = true;
            }
        }

        /// <summary>
        /// Workers call this between steps; a cancelled command then throws
        /// OperationCanceledException, which the queue loop catches and moves past.
        /// </summary>
        internal void ThrowIfCancellationRequested()
        {
            if (Cancelled) throw new OperationCanceledException("Cancel requested");
        }

        private bool mCancelled;
    }
}
