using Windows.Storage;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// An opened folder and the name of an item in it.
    /// </summary>
    public class FileSystemLocation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemLocation"/> class.
        /// </summary>
        public FileSystemLocation(FileSystemPath path, StorageFolder folder, string itemName)
        {
            // Folder is already opened; ItemName is the child to open or create in it, or empty
            // when Folder is itself the item, as in folder copies.
            this.Path = path;
            this.Folder = folder;
            this.ItemName = itemName;
        }

        /// <summary>
        /// Gets the path of the location.
        /// </summary>
        public FileSystemPath Path { get; }

        /// <summary>
        /// Gets the folder.
        /// </summary>
        public StorageFolder Folder { get; }

        /// <summary>
        /// Gets the item name in the folder.
        /// </summary>
        public string ItemName { get; }
    }
}
