// Stand-in for the Windows Runtime's Windows.Storage API: app folders, files and settings kept on this machine's
// file system (under the user's local application data, in a folder named after the package family name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using IOPath = System.IO.Path;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting, FailIfExists, OpenIfExists }

    public enum NameCollisionOption { ReplaceExisting }

    public enum FileAccessMode { Read, ReadWrite }

    public enum StorageDeleteOption { PermanentDelete }

    /// <summary>
    /// The package's data stores: its local and roaming folders and its local settings.
    /// </summary>
    public sealed class ApplicationData
    {
        private static readonly string DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Packages");

        private static readonly string PackageRoot = Path.Combine(DataRoot, Package.Current.Id.FamilyName);

        private ApplicationData()
        {
            this.LocalFolder = StorageFolder.Create(Path.Combine(PackageRoot, "LocalState"));
            // A plain local folder: nothing written here roams to the user's other devices as
            // Windows' roaming data can.
            this.RoamingFolder = StorageFolder.Create(Path.Combine(PackageRoot, "RoamingState"));
            this.LocalSettings = new ApplicationDataContainer(Path.Combine(PackageRoot, "Settings", "settings.xml"));
        }

        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; }

        public StorageFolder RoamingFolder { get; }

        public ApplicationDataContainer LocalSettings { get; }

        /// <summary>
        /// Gets the folder that all apps of the publisher share under the given name.
        /// </summary>
        public StorageFolder GetPublisherCacheFolder(string folderName)
        {
            // Any name is accepted and created under Packages\Publisher, whereas Windows only
            // allows publisher folders declared in the package manifest.
            return StorageFolder.Create(Path.Combine(DataRoot, "Publisher", folderName));
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string filePath)
        {
            this.Values = new PropertySet(filePath);
        }

        public PropertySet Values { get; }
    }

    public static class KnownFolders
    {
        /// <summary>
        /// The user's Documents folder, opened directly with no capability check; Windows requires
        /// the documents library capability in the manifest to use it.
        /// </summary>
        public static StorageFolder DocumentsLibrary => StorageFolder.Create(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    }

    public static class FileIO
    {
        public static Task<string> ReadTextAsync(StorageFile file)
        {
            return Task.FromResult(File.ReadAllText(file.Path));
        }
    }

    public sealed class StorageFolder
    {
        private StorageFolder(string path)
        {
            this.Path = path;
        }

        public string Name => IOPath.GetFileName(this.Path);

        public string Path { get; }

        internal static StorageFolder Create(string path)
        {
            Directory.CreateDirectory(path);
            return new StorageFolder(path);
        }

        public Task<StorageFolder> GetFolderAsync(string name)
        {
            var path = IOPath.Combine(this.Path, name);
            if (!Directory.Exists(path))
            {
                throw new FileNotFoundException("Folder not found.", path);
            }

            return Task.FromResult(new StorageFolder(path));
        }

        public Task<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            var path = IOPath.Combine(this.Path, name);
            if (Directory.Exists(path))
            {
                if (option == CreationCollisionOption.FailIfExists)
                {
                    throw new IOException("Folder already exists: " + path);
                }

                if (option == CreationCollisionOption.ReplaceExisting)
                {
                    Directory.Delete(path, true);
                }
            }

            return Task.FromResult(Create(path));
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            var path = IOPath.Combine(this.Path, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found.", path);
            }

            return Task.FromResult(new StorageFile(path));
        }

        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            var path = IOPath.Combine(this.Path, name);
            if (File.Exists(path) && option == CreationCollisionOption.FailIfExists)
            {
                throw new IOException("File already exists: " + path);
            }

            if (!File.Exists(path) || option == CreationCollisionOption.ReplaceExisting)
            {
                File.WriteAllBytes(path, new byte[0]);
            }

            return Task.FromResult(new StorageFile(path));
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = Directory.GetFiles(this.Path).Select(path => new StorageFile(path)).ToList();
            return Task.FromResult(files);
        }

        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            IReadOnlyList<StorageFolder> folders = Directory.GetDirectories(this.Path).Select(path => new StorageFolder(path)).ToList();
            return Task.FromResult(folders);
        }

        public Task DeleteAsync(StorageDeleteOption option)
        {
            Directory.Delete(this.Path, true);
            return Task.FromResult(0);
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            this.Path = path;
        }

        public string Name => IOPath.GetFileName(this.Path);

        public string Path { get; }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            var access = accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite;
            IRandomAccessStream stream = new FileRandomAccessStream(new FileStream(this.Path, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete));
            return Task.FromResult(stream);
        }

        public Task DeleteAsync()
        {
            File.Delete(this.Path);
            return Task.FromResult(0);
        }

        public Task CopyAndReplaceAsync(StorageFile fileToReplace)
        {
            File.Copy(this.Path, fileToReplace.Path, true);
            return Task.FromResult(0);
        }

        public Task<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            var path = IOPath.Combine(destinationFolder.Path, desiredNewName);
            File.Copy(this.Path, path, option == NameCollisionOption.ReplaceExisting);
            return Task.FromResult(new StorageFile(path));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; set; }

        void Seek(ulong position);
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        internal FileRandomAccessStream(FileStream stream)
        {
            this.Stream = stream;
        }

        internal FileStream Stream { get; }

        public ulong Size
        {
            get { return (ulong)this.Stream.Length; }
            set { this.Stream.SetLength((long)value); }
        }

        public void Seek(ulong position)
        {
            this.Stream.Position = (long)position;
        }

        public void Dispose()
        {
            this.Stream.Dispose();
        }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// Settings values, saved to a file on each change so that they persist across runs with their types.
    /// </summary>
    public sealed class PropertySet
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        private readonly string filePath;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal PropertySet(string filePath)
        {
            this.filePath = filePath;
            if (File.Exists(filePath))
            {
                using (var stream = File.OpenRead(filePath))
                {
                    this.values = (Dictionary<string, object>)Serializer.ReadObject(stream);
                }
            }
        }

        public object this[string key]
        {
            get { return this.TryGetValue(key, out var value) ? value : null; }
            // Any value the DataContractSerializer can write is stored, without the checks Windows
            // makes on a setting's type and size.
            set
            {
                lock (this.values)
                {
                    this.values[key] = value;
                    this.Save();
                }
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            lock (this.values)
            {
                return this.values.TryGetValue(key, out value);
            }
        }

        public bool ContainsKey(string key)
        {
            lock (this.values)
            {
                return this.values.ContainsKey(key);
            }
        }

        public bool Remove(string key)
        {
            lock (this.values)
            {
                var isRemoved = this.values.Remove(key);
                this.Save();
                return isRemoved;
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.filePath));
            using (var stream = File.Create(this.filePath))
            {
                Serializer.WriteObject(stream, this.values);
            }
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this StorageFile file)
        {
            return Task.FromResult<Stream>(new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        public static Task<Stream> OpenStreamForWriteAsync(this StorageFile file)
        {
            return Task.FromResult<Stream>(new FileStream(file.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read));
        }
    }

    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// bufferSize is ignored and the file's own FileStream is returned, with no buffering layer
        /// around it as the Windows Runtime version adds.
        /// </summary>
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream, int bufferSize)
        {
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }
    }
}
