namespace TELVATO
{
    using Windows.Storage;
    using Windows.Storage.Streams;

    /// <summary>
    /// A helper class holding the currently used file and its stream.
    /// </summary>
    public class FileAndDocumentProvider
    {
        #region Properties and indexers

        /// <summary>
        /// Only code in this assembly can read this property, but any caller can set it.
        /// </summary>
        public static IXWSFileProvider OutsideTELVATOFileProvider { internal get; set; }

        /// <summary>
        /// The currently used file. Must be set when a new file is loaded anywhere. <c>null</c> can be returned instead of a file.
        /// </summary>
        public static StorageFile CurrentlyUsedFile { get; internal set; }

        #region private static IRandomAccessStream _CurrentlyUsedStream

        /// <summary>
        /// The internally used <see cref="IRandomAccessStream"/>. Use <see cref="InternalCurrentlyUsedStream"/> to access it from internal code.
        /// </summary>
        private static IRandomAccessStream _CurrentlyUsedStream;

        #endregion

        /// <summary>
        /// The generated <see cref="IRandomAccessStream"/> is <b>not</b> disposed on consecutive calls. Therefore, it must be disposed by the caller.
        /// </summary>
        public static IRandomAccessStream CurrentlyUsedStream
        {
            // Each read returns a new clone of the backing stream, so disposing the clone leaves
            // the shared stream usable. This getter throws if no stream has been set, so check
            // HasCurrentStream first.
            get
            {
                //because disposal is on the part of the user, we need to create a clone stream then:
                return _CurrentlyUsedStream.CloneStream();
            }
        }

        /// <summary>
        /// This is set to <c>true</c> when a new file is opened that is read-only.
        /// </summary>
        public static bool IsCurrentlyUsedFileReadOnly { get; internal set; } = false;

        internal static bool HasCurrentStream => _CurrentlyUsedStream != null;

        /// <summary>
        /// This gives direct access to the shared stream without cloning, so internal callers must
        /// not dispose what they read.
        /// </summary>
        internal static IRandomAccessStream InternalCurrentlyUsedStream
        {
            get { return _CurrentlyUsedStream; }
            set { _CurrentlyUsedStream = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Resets all static properties of this class and sets external references to <c>null</c>.
        /// </summary>
        internal static void Reset()
        {
            // OutsideTELVATOFileProvider is not cleared here, so it stays set across documents.
            CurrentlyUsedFile = null;
            // This only drops the reference and does not dispose the stream. Clones that callers
            // already hold are not affected.
            InternalCurrentlyUsedStream = null;
            IsCurrentlyUsedFileReadOnly = false;
        }

        #endregion
    }
}
