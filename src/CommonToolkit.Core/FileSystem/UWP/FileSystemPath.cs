using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// A path split into its storage root, its folders and its item name. Relative paths are in the local folder;
    /// <c>ms-appdata:///roaming/</c> and <c>ms-appx:///</c> pick the roaming and the installation folders.
    /// </summary>
    public class FileSystemPath
    {
        /// <summary>
        /// Matched case-insensitively; a path with none of these prefixes keeps the default
        /// StorageType.
        /// </summary>
        private static readonly Dictionary<string, StorageType> RootPrefixes = new Dictionary<string, StorageType>
        {
            { "ms-appdata:///local/", StorageType.Local },
            { "ms-appdata:///roaming/", StorageType.Roaming },
            { "ms-appx:///", StorageType.Resources }
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemPath"/> class.
        /// </summary>
        public FileSystemPath(string path)
        {
            // No prefix begins another, so at most one matches whatever the dictionary order.
            var root = RootPrefixes.FirstOrDefault(prefix => path.StartsWith(prefix.Key, StringComparison.OrdinalIgnoreCase));
            if (root.Key != null)
            {
                this.StorageType = root.Value;
                path = path.Substring(root.Key.Length);
            }

            // Both separators split, and empty folder parts are dropped: "a//b/c.txt" gives
            // folders a, b and item c.txt. The item is kept even when empty: "a/b/" gives folders
            // a, b and item "".
            var parts = path.Split('/', '\\');
            this.FolderTree = parts.Take(parts.Length - 1).Where(part => part.Length > 0).ToList();
            this.ItemName = parts.Last();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemPath"/> class for an item in a folder.
        /// </summary>
        public FileSystemPath(FileSystemPath folderPath, string itemName)
        {
            this.StorageType = folderPath.StorageType;
            // The folder's item name becomes the last folder, and an empty one is dropped: "a/"
            // joined with "x" gives folders a and item x.
            this.FolderTree = folderPath.FolderTree.Concat(new[] { folderPath.ItemName }).Where(part => part.Length > 0).ToList();
            this.ItemName = itemName;
        }

        /// <summary>
        /// Gets the storage root of the path.
        /// </summary>
        public StorageType StorageType { get; }

        /// <summary>
        /// Gets the folders from the root to the item.
        /// </summary>
        public IReadOnlyList<string> FolderTree { get; }

        /// <summary>
        /// Gets the name of the item; empty when the path ends with a separator.
        /// </summary>
        public string ItemName { get; }

        /// <summary>
        /// Gets the path relative to its root, with '/' between its parts.
        /// </summary>
        public string FormattedPath => string.Join("/", this.FolderTree.Concat(new[] { this.ItemName }));

        /// <summary>
        /// Gets the path of one of the folders of this path.
        /// </summary>
        /// <returns>The folder's path, or null when this path has no such folder.</returns>
        public FileSystemPath GetItemFileSystemPath(string folderName)
        {
            // Only the first match counts: in "a/x/a/f.txt", "a" resolves to the outer a.
            var index = this.FolderTree.ToList().IndexOf(folderName);

            // The result holds the folders before the match, with the match as its item: for
            // "a/b/c/f.txt", "b" gives folders a and item b.
            return index < 0 ? null : new FileSystemPath(this.StorageType, this.FolderTree.Take(index), folderName);
        }

        private FileSystemPath(StorageType storageType, IEnumerable<string> folderTree, string itemName)
        {
            this.StorageType = storageType;
            this.FolderTree = folderTree.ToList();
            this.ItemName = itemName;
        }
    }
}
