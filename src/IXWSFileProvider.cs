using Windows.Storage;
using Windows.Storage.Streams;

namespace TELVATO
{
    /// <summary>
    /// A file provider is a system which is able to create streams for files which don't reside
    /// in the local file system.
    /// </summary>
    public interface IXWSFileProvider
    {
        /// <summary>
        /// Checks if the given file is connected to this file provider.
        /// </summary>
        /// <returns>True, if this file is associated with this file provider.</returns>
        bool HasStreamForFile(StorageFile file);

        /// <summary>
        /// Returns the IRandomAccessStream for the provided file, if the function returned true
        /// in HasStreamForFile.
        /// </summary>
        /// <returns>The RandomAccessStream for this file.</returns>
        IRandomAccessStream GetStreamForFile(StorageFile file);

        /// <summary>
        /// Checks if the stream is read only.
        /// </summary>
        /// <returns>The stream's read-only state.</returns>
        bool IsStreamReadOnly(StorageFile file);
    }
}
