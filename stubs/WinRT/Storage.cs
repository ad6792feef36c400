// Stand-in for the Windows Runtime's Windows.Storage APIs (the host platform, which does not run
// here): files and folders are real files, streams are real FileStreams, and local settings are
// kept in a file of the program's own app-data folder so they survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read,
        ReadWrite
    }

    /// <summary>
    /// Only GenerateUniqueName and OpenIfExists exist here, whereas Windows also has
    /// ReplaceExisting and FailIfExists.
    /// </summary>
    public enum CreationCollisionOption
    {
        GenerateUniqueName,
        OpenIfExists
    }

    /// <summary>
    /// Windows also has Existing, which opens a container only if it is already there.
    /// </summary>
    public enum ApplicationDataCreateDisposition
    {
        Always
    }

    public sealed class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        public string Name { get { return IOPath.GetFileName(Path); } }

        public string Path { get; private set; }

        /// <summary>
        /// As on Windows, a missing file throws FileNotFoundException.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncInfo.Run(token =>
            {
                string full = IOPath.GetFullPath(path);
                if (!File.Exists(full)) throw new FileNotFoundException("The system cannot find the file specified.", full);
                return Task.FromResult(new StorageFile(full));
            });
        }

        internal static StorageFile FromPath(string path)
        {
            return new StorageFile(path);
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return AsyncInfo.Run(token => Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(Path, accessMode)));
        }

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return AsyncInfo.Run(token => Task.FromResult<IRandomAccessStreamWithContentType>(new FileRandomAccessStream(Path, FileAccessMode.Read)));
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            // FileInfo.Length throws FileNotFoundException for a missing file.
            return AsyncInfo.Run(token => Task.FromResult(new BasicProperties((ulong)new FileInfo(Path).Length)));
        }

        public IAsyncAction DeleteAsync()
        {
            return AsyncInfo.Run(token =>
            {
                if (!File.Exists(Path)) throw new FileNotFoundException("The system cannot find the file specified.", Path);
                File.Delete(Path);
                return Task.CompletedTask;
            });
        }
    }

    public sealed class StorageFolder
    {
        private readonly string mPath;

        internal StorageFolder(string path)
        {
            mPath = path;
            Directory.CreateDirectory(path);
        }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(token =>
            {
                string path = IOPath.Combine(mPath, desiredName);
                if (Directory.Exists(path) && options == CreationCollisionOption.GenerateUniqueName) path = UniquePath(path, p => Directory.Exists(p));
                return Task.FromResult(new StorageFolder(path));
            });
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(token =>
            {
                string path = IOPath.Combine(mPath, desiredName);
                FileMode mode = options == CreationCollisionOption.OpenIfExists ? FileMode.OpenOrCreate : FileMode.CreateNew;
                while (true)
                {
                    try
                    {
                        new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete).Dispose();
                        return Task.FromResult(StorageFile.FromPath(path));
                    }
                    // "Already exists" is EEXIST (17) on Unix and ERROR_FILE_EXISTS on Windows; other IO
                    // errors throw. File.Exists cannot tell, as the name may have been freed since.
                    catch (IOException e) when (options == CreationCollisionOption.GenerateUniqueName && (e.HResult == 17 || e.HResult == unchecked((int)0x80070050)))
                    {
                        // Another caller took the name first: take the next free one.
                        path = UniquePath(IOPath.Combine(mPath, desiredName), p => File.Exists(p));
                    }
                }
            });
        }

        /// <summary>
        /// Windows numbers a taken name as "name (2).ext", "name (3).ext" and so on.
        /// </summary>
        private static string UniquePath(string path, Func<string, bool> exists)
        {
            string dir = IOPath.GetDirectoryName(path);
            string stem = IOPath.GetFileNameWithoutExtension(path);
            string ext = IOPath.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string candidate = IOPath.Combine(dir, stem + " (" + i + ")" + ext);
                if (!exists(candidate)) return candidate;
            }
        }
    }

    public sealed class ApplicationData
    {
        private static readonly Lazy<ApplicationData> sCurrent = new Lazy<ApplicationData>(() => new ApplicationData());

        private ApplicationData()
        {
            string app = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
            string folder = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), app);
            LocalSettings = new ApplicationDataContainer(new SettingsFile(IOPath.Combine(folder, "settings.json")), null);
            TemporaryFolder = new StorageFolder(IOPath.Combine(IOPath.GetTempPath(), app));
        }

        public static ApplicationData Current { get { return sCurrent.Value; } }

        public ApplicationDataContainer LocalSettings { get; private set; }

        public StorageFolder TemporaryFolder { get; private set; }
    }

    public sealed class ApplicationDataContainer
    {
        private readonly SettingsFile mFile;
        private readonly string mName;

        internal ApplicationDataContainer(SettingsFile file, string name)
        {
            mFile = file;
            mName = name;
            Values = new ApplicationDataContainerSettings(file, name ?? "");
        }

        public ApplicationDataContainerSettings Values { get; private set; }

        public ApplicationDataContainer CreateContainer(string name, ApplicationDataCreateDisposition disposition)
        {
            string path = mName == null ? name : mName + "\\" + name;
            mFile.AddContainer(path);
            return new ApplicationDataContainer(mFile, path);
        }
    }

    public sealed class ApplicationDataContainerSettings
    {
        private readonly SettingsFile mFile;
        private readonly string mContainer;

        internal ApplicationDataContainerSettings(SettingsFile file, string container)
        {
            mFile = file;
            mContainer = container;
        }

        public bool ContainsKey(string key)
        {
            return mFile.Get(mContainer, key) != null;
        }

        /// <summary>
        /// A missing key reads as null; setting null removes it. Every write is saved at once.
        /// </summary>
        public object this[string key]
        {
            get { return mFile.Get(mContainer, key); }
            set { mFile.Set(mContainer, key, value); }
        }
    }

    /// <summary>
    /// All containers' values in one JSON file: { "container": { "key": value } }.
    /// </summary>
    internal sealed class SettingsFile
    {
        private readonly string mPath;
        private readonly Dictionary<string, Dictionary<string, object>> mData = new Dictionary<string, Dictionary<string, object>>();

        internal SettingsFile(string path)
        {
            mPath = path;
            if (!File.Exists(path)) return;
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (JsonProperty container in doc.RootElement.EnumerateObject())
                {
                    var values = new Dictionary<string, object>();
                    foreach (JsonProperty value in container.Value.EnumerateObject())
                    {
                        // Once reloaded from the file, every stored number comes back as a double,
                        // whatever type was written. Windows keeps each value's own type, such as
                        // Int32.
                        values[value.Name] = value.Value.ValueKind == JsonValueKind.Number ? value.Value.GetDouble()
                            : value.Value.ValueKind == JsonValueKind.True ? true
                            : value.Value.ValueKind == JsonValueKind.False ? (object)false : value.Value.GetString();
                    }
                    mData[container.Name] = values;
                }
            }
        }

        internal void AddContainer(string container)
        {
            lock (this)
            {
                if (!mData.ContainsKey(container)) mData[container] = new Dictionary<string, object>();
            }
        }

        internal object Get(string container, string key)
        {
            lock (this)
            {
                Dictionary<string, object> values;
                object value;
                return mData.TryGetValue(container, out values) && values.TryGetValue(key, out value) ? value : null;
            }
        }

        internal void Set(string container, string key, object value)
        {
            lock (this)
            {
                AddContainer(container);
                if (value == null) mData[container].Remove(key);
                else mData[container][key] = value;
                Directory.CreateDirectory(IOPath.GetDirectoryName(mPath));
                File.WriteAllText(mPath, JsonSerializer.Serialize(mData));
            }
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size)
        {
            Size = size;
        }

        public ulong Size { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Empty in this stub, whereas on Windows an IBuffer has Capacity and Length.
    /// </summary>
    public interface IBuffer
    {
    }

    /// <summary>
    /// Only CloneStream and FlushAsync here, whereas the Windows interface also has Size, Position,
    /// Seek, GetInputStreamAt and GetOutputStreamAt, among others.
    /// </summary>
    public interface IRandomAccessStream : IDisposable
    {
        IRandomAccessStream CloneStream();

        IAsyncOperation<bool> FlushAsync();
    }

    /// <summary>
    /// This stub has no ContentType property, unlike the Windows interface.
    /// </summary>
    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    /// <summary>
    /// A random-access stream over a real FileStream.
    /// </summary>
    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        private readonly string mPath;
        private readonly FileAccessMode mMode;

        internal FileRandomAccessStream(string path, FileAccessMode mode)
        {
            mPath = path;
            mMode = mode;
            Stream = mode == FileAccessMode.Read
                ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                : new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        }

        internal Stream Stream { get; private set; }

        /// <summary>
        /// The clone reads the same file from its start, with a position of its own.
        /// </summary>
        public IRandomAccessStream CloneStream()
        {
            return new FileRandomAccessStream(mPath, mMode);
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return AsyncInfo.Run(async token => { await Stream.FlushAsync(token).ConfigureAwait(false); return true; });
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly IRandomAccessStream mStream;
        private readonly MemoryStream mPending = new MemoryStream();

        public DataWriter(IRandomAccessStream outputStream)
        {
            mStream = outputStream;
        }

        /// <summary>
        /// Bytes are held until StoreAsync writes them to the stream.
        /// </summary>
        public void WriteBytes(byte[] value)
        {
            mPending.Write(value, 0, value.Length);
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            return AsyncInfo.Run(async token =>
            {
                uint count = (uint)mPending.Length;
                await mStream.AsStream().WriteAsync(mPending.GetBuffer(), 0, (int)count, token).ConfigureAwait(false);
                mPending.SetLength(0);
                return count;
            });
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return mStream.FlushAsync();
        }

        /// <summary>
        /// As on Windows, disposing the writer closes the stream it writes to.
        /// </summary>
        public void Dispose()
        {
            mStream.Dispose();
        }
    }
}

namespace System.IO
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// The .NET stream under a random-access stream, for the stand-ins to read and write.
        /// </summary>
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            // This works only on the stub's own FileRandomAccessStream, and any other
            // implementation fails the cast with InvalidCastException. On Windows, AsStream
            // accepts any random-access stream.
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }
    }
}
