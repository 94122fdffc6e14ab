using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonToolkit.Core.Extensions;
using CommonToolkit.Core.Synchronization;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// Files under the Windows Runtime storage roots. Every path has its own AsyncLock; an opened
    /// file keeps its path's lock inside the returned stream.
    /// </summary>
    public class FileSystemProvider : IFileSystemProvider
    {
        /// <summary>
        /// Buffer size of the Stream wrapper around each random-access stream.
        /// </summary>
        private const int StreamBufferSize = 4096;

        /// <summary>
        /// Keys come from the normalized path, so "a\\b.txt" and "a//b.txt" share the lock of
        /// "a/b.txt".
        /// </summary>
        private ConcurrentDictionary<string, AsyncLock> allFilesLocks = new ConcurrentDictionary<string, AsyncLock>();

        /// <summary>
		/// Synchronization object that guards creation of file lock objects.
		/// </summary>
		private static readonly object FileLocksStorageSynchronizer = new object();

		#region Public Methods
		/// <summary>
		/// Return <see cref="Stream"/> object for file that placed in specify path. Thread save.
		/// </summary>
		/// <param name="filePath">File path.</param>
		/// <returns>Return <see cref="Stream"/> object.</returns>
		public Task<Stream> OpenFileAsync(string filePath)
        {
            // Open mode: a missing file throws instead of being created.
            return OpenFileAsync(filePath, FileMode.Open);
        }

        /// <summary>
		/// Return <see cref="Stream"/> object for file that placed in specify path. Thread save.
		/// </summary>
		/// <param name="filePath">File path.</param>
		/// <param name="mode">Mode used to open the file.</param>
		/// <returns>Return <see cref="Stream"/> object.</returns>
		public async Task<Stream> OpenFileAsync(string filePath, FileMode mode)
        {
            Stream result = null;
            // Success yields a RandomAccessSynchronizedStream; a null result passes through as
            // null.
            var randomAccessSynchronizedStream = await OpenFileAsRandomAccessAsync(filePath, mode).ConfigureAwait(false) as RandomAccessSynchronizedStream;

            if (randomAccessSynchronizedStream != null)
            {
                try
                {
                    // The lock taken while opening is not released here; it goes with the returned
                    // stream.
                    var stream = randomAccessSynchronizedStream.InternalStream.AsStream(StreamBufferSize);
                    result = new SynchronizedStream(stream, randomAccessSynchronizedStream.AccessLocker);
                }
                catch
                {
                    // If wrapping fails, the opened stream is disposed before rethrowing, so the
                    // caller gets nothing to dispose.
                    randomAccessSynchronizedStream?.Dispose();
                    throw;
                }
            }

            // Null when a folder on the path is missing and folders are not created, or when the
            // file is missing in OpenOrCreateReadonly.
            return result;
        }

        /// <summary>
		/// Return <see cref="IRandomAccessStream"/> object for file that placed in specify path. Thread save.
		/// </summary>
		/// <param name="filePath">File path.</param>
		/// <param name="mode">Mode used to open the file.</param>
		/// <returns>Return <see cref="IRandomAccessStream"/> object.</returns>
		public async Task<IRandomAccessStream> OpenFileAsRandomAccessAsync(string filePath, FileMode mode)
        {
            // The path's lock is taken before any storage access. On success it stays held inside
            // the result; on any failure both the lock and any partly opened stream are released.
            IRandomAccessStream result = null;
            var path = new FileSystemPath(filePath);
            var shouldParentExist = true;

            // Acts as Open; only a missing file is handled differently, giving null instead of
            // rethrowing FileNotFoundException.
            if (mode == FileMode.OpenOrCreateReadonly)
            {
                mode = FileMode.Open;
                shouldParentExist = false;
            }

            var createIfNotExist = true;
            // Open and Truncate keep FailIfExists, which also stops missing folders from being
            // created below.
            var creationDisposition = CreationCollisionOption.FailIfExists;

            switch (mode)
            {
                case FileMode.CreateNew:
                    creationDisposition = CreationCollisionOption.FailIfExists;
                    break;

                case FileMode.Create:
                    creationDisposition = CreationCollisionOption.ReplaceExisting;
                    break;

                case FileMode.OpenOrCreate:
                    creationDisposition = CreationCollisionOption.OpenIfExists;
                    break;

                case FileMode.Append:
                    creationDisposition = CreationCollisionOption.OpenIfExists;
                    break;

                case FileMode.Open:
                case FileMode.Truncate:
                    createIfNotExist = false;
                    break;
            }

            // Only local storage creates files. On roaming or installation paths every mode just
            // opens an existing file; Create there neither replaces nor empties it.
            if (path.StorageType != StorageType.Local)
            {
                createIfNotExist = false;
            }

            var isSuccess = true;
            // The lock is released in the finally block only on failure.
            var locker = await GetLocker(path).LockAsync();

            try
            {
                try
                {
                    // Check a file existens.
                    var parentLocation = await OpenLocationAsync(path, creationDisposition != CreationCollisionOption.FailIfExists || mode == FileMode.CreateNew);

                    // Folders are created for CreateNew, Create, OpenOrCreate and Append, even
                    // where the file itself is not created; a null location means a folder was
                    // missing, and the result is null, not an error.
                    if (parentLocation != null)
                    {
                        StorageFile file = null;

                        // Create new file if needed
                        if (createIfNotExist)
                        {
                            // CreateNew throws when the file exists, Create replaces it, and
                            // OpenOrCreate and Append open it.
                            file = await parentLocation.Folder.CreateFileAsync(parentLocation.ItemName, creationDisposition);
                        }
                        else
                        {
                            // A missing file throws FileNotFoundException, handled below.
                            file = await parentLocation.Folder.GetFileAsync(parentLocation.ItemName);
                        }

                        // Define file access for main stream
                        var accessType = FileAccessMode.ReadWrite;

                        // The installation folder is read-only, so its files open for reading
                        // only; the other roots open read-write.
                        if (path.StorageType == StorageType.Resources)
                        {
                            accessType = FileAccessMode.Read;
                        }

                        IRandomAccessStream stream = await file.OpenAsync(accessType);
                        // Stored before the seek and the truncation, so if either fails the
                        // finally block still disposes the raw stream.
                        result = stream;

                        if (mode == FileMode.Append)
                        {
                            // Append only moves to the end; existing content stays.
                            stream.Seek(stream.Size);
                        }

                        if (mode == FileMode.Truncate)
                        {
                            // The position is set to 0 first, so it does not point past the new
                            // end.
                            stream.Seek(0);
                            stream.Size = 0;
                        }

                        // From here on the wrapper owns the lock.
                        result = new RandomAccessSynchronizedStream(stream, locker);
                    }
                    else
                    {
                        // A missing folder gives a null result and releases the lock.
                        isSuccess = false;
                    }
                }
                catch (FileNotFoundException)
                {
                    // The lock is released in the finally block before a rethrow; for
                    // OpenOrCreateReadonly the result is null.
                    isSuccess = false;

                    if (shouldParentExist)
                    {
                        throw;
                    }
                }
                catch
                {
                    isSuccess = false;
                    throw;
                }
            }
            finally
            {
                if (!isSuccess)
                {
                    // DisposeSafe accepts the null result left when nothing was opened.
                    result.DisposeSafe();
                    locker.DisposeSafe();
                }
            }

            return result;
        }

        /// <summary>
		/// Delete file
		/// </summary>
		/// <param name="filePath">File path.</param>
		/// <exception cref="InvalidOperationException">Happen if storage type is read only and you trying to change content stream.</exception>
		public async Task<bool> DeleteFileAsync(string filePath)
        {
            var path = new FileSystemPath(filePath);

            // An installation path throws InvalidOperationException before any lock is taken.
            CheckReadonlyAccess(path);

            var result = false;

            // Waits for the path's lock, which an opened stream keeps until it lets it go.
            using (await GetLocker(path).LockAsync())
            {
                StorageFile file = null;

                try
                {
                    // A missing folder or file makes the result false, not an error.
                    var parentLocation = await OpenLocationAsync(path).ConfigureAwait(false);

                    if (parentLocation != null)
                    {
                        file = await parentLocation.Folder.GetFileAsync(parentLocation.ItemName);
                    }
                }
                catch (FileNotFoundException)
                {
                }

                // True only when a file was found and deleted.
                if (file != null)
                {
                    await file.DeleteAsync();
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
		/// Delete all content of folder.
		/// </summary>
		/// <param name="folderPath">Folder path to delete.</param>
		/// <exception cref="InvalidOperationException">Happen if storage type is read only and you trying to change content stream.</exception>
		public async Task<bool> DeleteFolderAsync(string folderPath)
        {
            var path = new FileSystemPath(folderPath);

            CheckReadonlyAccess(path);

            var result = false;
            StorageFolder folder = null;

            try
            {
                // Check a file existens.
                var parentLocation = await OpenLocationAsync(path).ConfigureAwait(false);

                if (parentLocation != null)
                {
                    // ItemName names the folder to delete; if it is missing the result is false.
                    folder = await parentLocation.Folder.GetFolderAsync(parentLocation.ItemName);
                }
            }
            catch (FileNotFoundException)
            {
            }

            if (folder != null)
            {
                // Deletes the folder and everything in it permanently.
                await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Create a directory.
        /// </summary>
        /// <param name="directoryPath">Directory path to create.</param>
        /// <exception cref="InvalidOperationException">Happen if storage type is read only and you trying to change content stream.</exception>
        public Task CreateDirectoryAsync(string directoryPath)
        {
            // An existing folder is opened, not treated as an error.
            return CreateDirectoryAsync(directoryPath, false);
        }


        /// <summary>
		/// Create a directory.
		/// </summary>
		/// <param name="directoryPath">Directory path to create.</param>
		/// <param name="errorIfExist">Exception will be happen if directory present.</param>
		/// <exception cref="InvalidOperationException">Happen if storage type is read only and you trying to change content stream.</exception>
		public async Task CreateDirectoryAsync(string directoryPath, bool errorIfExist)
        {
            var path = new FileSystemPath(directoryPath);
            // With errorIfExist, an existing folder makes CreateFolderAsync throw.
            var collision = errorIfExist ? CreationCollisionOption.FailIfExists : CreationCollisionOption.OpenIfExists;

            // Missing parent folders are created, so the location below is never null.
            CheckReadonlyAccess(path);

            // Check a file existens.
            var parentLocation = await OpenLocationAsync(path, true).ConfigureAwait(false);

            // Create new folder
            await parentLocation.Folder.CreateFolderAsync(parentLocation.ItemName, collision);
        }

        /// <summary>
		/// Copy file. Not throw exception if file isn't exist
		/// </summary>
		/// <param name="fromPath">Source file to copy.</param>
		/// <param name="toPath">Destination file to copy.</param>
		/// <exception cref="InvalidOperationException">Happen if storage type is read only and you trying to change content stream.</exception>
		public async Task CopyAsync(string fromPath, string toPath)
        {
            var fromFile = new FileSystemPath(fromPath);
            var toFile = new FileSystemPath(toPath);

            // Only the destination must be writable; the source may be in the installation folder.
            CheckReadonlyAccess(toFile);

            // Copying a file onto itself does nothing; "a\\b" and "a/b" count as the same path.
            if (fromFile.FormattedPath != toFile.FormattedPath || fromFile.StorageType != toFile.StorageType)
            {
                // Copies between the same two files lock them in the same order, whatever their direction.
                var isFromLockedFirst = string.CompareOrdinal(fromFile.StorageType + fromFile.FormattedPath, toFile.StorageType + toFile.FormattedPath) < 0;
                using (await GetLocker(isFromLockedFirst ? fromFile : toFile).LockAsync())
                using (await GetLocker(isFromLockedFirst ? toFile : fromFile).LockAsync())
                {
                    // Open location of source file
                    var inputLocation = await OpenLocationAsync(fromFile).ConfigureAwait(false);

                    // A missing source folder ends the copy without an error; a missing source
                    // file is not caught here.
                    if (inputLocation != null)
                    {
                        // Missing destination folders are created, and an existing destination
                        // file is replaced.
                        var outputLocation = await OpenLocationAsync(toFile, true).ConfigureAwait(false);

                        // Open input file
                        var inputFile = await inputLocation.Folder.GetFileAsync(inputLocation.ItemName);

                        // Create output file
                        var outputFile = await outputLocation.Folder.CreateFileAsync(outputLocation.ItemName, CreationCollisionOption.ReplaceExisting);

                        // Copy input file content into output
                        await inputFile.CopyAndReplaceAsync(outputFile);
                    }
                }
            }
        }

        /// <summary>
        /// Check file's existens and return true/false.
        /// </summary>
        /// <param name="filePath">Full file path.</param>
        public async Task<bool> IsFileExistAsync(string filePath)
        {
            bool result = false;

            var path = new FileSystemPath(filePath);

            // Holding the path's lock keeps the check from running while this provider opens or
            // deletes the same path.
            using (await GetLocker(path).LockAsync())
            {
                try
                {
                    // Check a file existens.
                    var parentLocation = await OpenLocationAsync(path).ConfigureAwait(false);

                    if (parentLocation != null)
                    {
                        var file = await parentLocation.Folder.GetFileAsync(path.ItemName);
                        result = (file != null);
                    }
                }
                catch (FileNotFoundException)
                {
                }
            }

            return result;
        }

        /// <summary>
		/// Check file's existens and return true/false.
        /// Use IsFileExistAsync instead this
		/// </summary>
		/// <param name="filePath">Full file path.</param>
        [Obsolete("Use 'IsFileExistAsync' method instead this")]
        public async Task<bool> IsFileExist(string filePath)
        {
            return await IsFileExistAsync(filePath).ConfigureAwait(false);
        }

        /// <summary>
        /// Check directory's existens and return true/false.
        /// </summary>
        /// <param name="directoryPath">Full directory path.</param>
        public async Task<bool> IsDirectoryExistAsync(string directoryPath)
        {
            bool result = false;

            FileSystemPath path = new FileSystemPath(directoryPath);

            // A folder path's key equals the key OpenLocationAsync takes when walking through that
            // folder, so this check waits for such walks.
            using (await GetLocker(path).LockAsync())
            {
                try
                {
                    // Check a file existens.
                    var parentLocation = await OpenLocationAsync(path).ConfigureAwait(false);

                    if (parentLocation != null)
                    {
                        // A missing folder throws FileNotFoundException, which makes the result
                        // false.
                        var folder = await parentLocation.Folder.GetFolderAsync(parentLocation.ItemName);
                        result = (folder != null);
                    }
                }
                catch (FileNotFoundException)
                {
                }
            }

            return result;
        }

        /// <summary>
		/// Check directory's existens and return true/false.
        /// Use IsDirectoryExistAsync instead
		/// </summary>
		/// <param name="directoryPath">Full directory path.</param>
        [Obsolete("Use 'IsDirectoryExistAsync' method instead this")]
        public async Task<bool> IsDirectoryExist(string directoryPath)
        {
            return await IsDirectoryExistAsync(directoryPath).ConfigureAwait(false);
        }

        /// <summary>
        /// Copy folder.
        /// </summary>
        /// <param name="fromPath">Source folder to copy.</param>
        /// <param name="toPath">Destination folder to copy.</param>
        /// <param name="needReplaceExisted">If true, the destination folder is replaced.</param>
        public async Task CopyFolderAsync(string fromPath, string toPath, bool needReplaceExisted)
        {
            var fromFile = new FileSystemPath(fromPath);
            // A missing parent folder copies nothing; a missing source folder itself is not caught
            // here.
            var location = await OpenLocationAsync(fromFile).ConfigureAwait(false);

            if (location != null)
            {
                StorageFolder folder = await location.Folder.GetFolderAsync(location.ItemName);
                var toFile = new FileSystemPath(toPath);

                // Checked only after the source is found, so a read-only destination throws only
                // when the source exists.
                CheckReadonlyAccess(toFile);

                var outputLocation = await OpenLocationAsync(toFile, true).ConfigureAwait(false);

                if (outputLocation != null)
                {
                    // The same option applies to every subfolder; files are always replaced.
                    CreationCollisionOption opt = needReplaceExisted ? CreationCollisionOption.ReplaceExisting : CreationCollisionOption.OpenIfExists;
                    var outputFolder = await outputLocation.Folder.CreateFolderAsync(outputLocation.ItemName, opt);

                    // ItemName is empty because Folder is the item itself; the paths are kept for
                    // the per-file lock keys.
                    var realFromLocation = new FileSystemLocation(fromFile, folder, string.Empty);
                    var realToLocation = new FileSystemLocation(toFile, outputFolder, string.Empty);

                    await CopyFolderChildsAsync(realFromLocation, realToLocation, opt).ConfigureAwait(false);
                }
            }
        }

        private async Task CopyFolderChildsAsync(FileSystemLocation fromFolder, FileSystemLocation toFolder, CreationCollisionOption copyCollision)
        {
            // Files first, then each subfolder depth-first.
            await CopyFilesAsync(fromFolder, toFolder).ConfigureAwait(false);

            IReadOnlyList<StorageFolder> childs = await fromFolder.Folder.GetFoldersAsync();

            foreach (var child in childs)
            {
                // The parent's item name becomes a folder: source "a/b" with child "c" gives
                // "a/b/c".
                FileSystemPath fromSubFolder = new FileSystemPath(fromFolder.Path, child.Name);
                StorageFolder childFolder = await toFolder.Folder.CreateFolderAsync(child.Name, copyCollision);
                FileSystemPath toSubFolder = new FileSystemPath(toFolder.Path, child.Name);

                FileSystemLocation subFromLocation = new FileSystemLocation(fromSubFolder, child, string.Empty);
                FileSystemLocation subToLocation = new FileSystemLocation(toSubFolder, childFolder, string.Empty);

                await CopyFolderChildsAsync(subFromLocation, subToLocation, copyCollision).ConfigureAwait(false);
            }
        }

        private async Task CopyFilesAsync(FileSystemLocation fromFolder, FileSystemLocation toFolder)
        {
            IReadOnlyList<StorageFile> childs = await fromFolder.Folder.GetFilesAsync();

            foreach (var child in childs)
            {
                FileSystemPath fromFile = new FileSystemPath(fromFolder.Path, child.Name);
                FileSystemPath toFile = new FileSystemPath(toFolder.Path, child.Name);
                // The same order rule as CopyAsync, so two copies in opposite directions take the
                // two locks in the same order.
                var isFromLockedFirst = string.CompareOrdinal(fromFile.StorageType + fromFile.FormattedPath, toFile.StorageType + toFile.FormattedPath) < 0;

                using (await GetLocker(isFromLockedFirst ? fromFile : toFile).LockAsync())
                {
                    using (await GetLocker(isFromLockedFirst ? toFile : fromFile).LockAsync())
                    {
                        // Only the two files are locked; their folders are not.
                        await child.CopyAsync(toFolder.Folder, child.Name, NameCollisionOption.ReplaceExisting);
                    }
                }
            }
        }

        /// <summary>
        /// Find files in specify directory. Wildcards aren't supported.
        /// </summary>
        /// <param name="searchPattern">Absolute path to folder</param>
        public async Task<List<ICommonFile>> FindFilesAsync(string searchPattern)
        {
            var result = new List<ICommonFile>();

            // Files are listed from the folder holding the last part: "a/b/" lists a/b, while
            // "a/b" lists a.
            var path = new FileSystemPath(searchPattern);
            FileSystemLocation location = await OpenLocationAsync(path).ConfigureAwait(false);

            if (location != null)
            {
                var files = await location.Folder.GetFilesAsync();
                foreach (var file in files)
                {
                    result.Add(new CommonFile(file));
                }
            }

            return result;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Storage type name plus the formatted path: a local "a/b.txt" gives "Locala/b.txt".
        /// </summary>
        private AsyncLock GetLocker(FileSystemPath filePath)
        {
            string lockObjKey = filePath.StorageType + filePath.FormattedPath;

            return GetLockForFile(lockObjKey);
        }

        private readonly RootStorage roamingStorage = RootStorage.GetStorage(StorageType.Roaming);
        private readonly RootStorage localStorage = RootStorage.GetStorage(StorageType.Local);

        /// <summary>
        /// Null when there is no local root storage.
        /// </summary>
        public string LocalStartPath => localStorage?.FullFolderPath;

        public string RoamingStartPath => roamingStorage?.FullFolderPath;

        /// <summary>
        /// Only the installation folder is read-only; local and roaming are writable.
        /// </summary>
        private static void CheckReadonlyAccess(FileSystemPath path)
        {
            if (path.StorageType == StorageType.Resources)
            {
                throw new InvalidOperationException("Can't change read only file");
            }
        }

        private AsyncLock GetLockForFile(string filePath)
        {
            AsyncLock result = null;

            // The common case of an existing lock is read without taking the lock.
            if (!allFilesLocks.TryGetValue(filePath, out result))
            {
                lock (FileLocksStorageSynchronizer)
                {
                    //Maybe during Thread1 wait in lock Thread2 create this lock, so make retry with key get
                    if (!allFilesLocks.TryGetValue(filePath, out result))
                    {
                        result = new AsyncLock();
                        // Locks are added only under FileLocksStorageSynchronizer, after a failed
                        // lookup, so the add cannot lose to another lock for the same key.
                        allFilesLocks.TryAdd(filePath, result);
                    }
                }
            }

            return result;
        }


		/// <summary>
		/// Find or create folder with all need subfolders. Thread save method.
		/// </summary>
		/// <param name="path">Path to get file location.</param>
		/// <param name="isNeedCreateFolderIfNotExist">If true not exists folders will be created.</param>
		/// <returns>Return <see cref="FileSystemLocation"/>.</returns>
		private async Task<FileSystemLocation> OpenLocationAsync(FileSystemPath path, bool isNeedCreateFolderIfNotExist = false)
        {
            // Walks from the root one folder at a time, each under that folder's own lock, so two
            // callers cannot create the same folder at once. Returns null when a folder is missing
            // and creation is off.
            bool canBuildRes = true;

            // Start result with null
            FileSystemLocation result = null;

            StorageFolder curFolder = null;

            // Root folder of the path's storage
            var rootStorage = RootStorage.GetStorage(path.StorageType);
            // Each storage type starts from its own root.
            curFolder = rootStorage.RootFolder;

            foreach (var part in path.FolderTree)
            {
                // For "a/b/f.txt", at "b" this is the path "a/b". With a repeated name, as in
                // "a/a/f", both levels use the lock of the first a.
                FileSystemPath partLock = path.GetItemFileSystemPath(part);

                if (partLock != null)
                {
                    using (await GetLocker(partLock).LockAsync())
                    {
                        var isFolderMissing = false;

                        try
                        {
                            curFolder = await curFolder.GetFolderAsync(part);
                        }
                        catch (FileNotFoundException)
                        {
                            isFolderMissing = true;
                        }

                        if (isFolderMissing)
                        {
                            // Create the missing folder if requested
                            if (isNeedCreateFolderIfNotExist)
                            {
                                // OpenIfExists opens a folder made meanwhile by code that does not
                                // take this lock, instead of failing.
                                curFolder = await curFolder.CreateFolderAsync(part, CreationCollisionOption.OpenIfExists);
                            }
                            else
                            {
                                // Stop executing, if can't open folder and not need create
                                canBuildRes = false;
                                // Stops at the first missing folder; deeper folders are not tried.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Stop executing, if can't open folder and not need create
                    canBuildRes = false;
                    break;
                }
            }

            if (canBuildRes)
            {
                // The last folder reached and the item name, which may be empty.
                result = new FileSystemLocation(path, curFolder, path.ItemName);
            }

            return result;
        }
        #endregion
    }
}
