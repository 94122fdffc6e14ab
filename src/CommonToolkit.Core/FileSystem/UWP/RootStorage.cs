using Windows.ApplicationModel;
using Windows.Storage;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// The folder that a <see cref="StorageType"/> stands for.
    /// </summary>
    public class RootStorage
    {
        private RootStorage(StorageFolder rootFolder)
        {
            this.RootFolder = rootFolder;
        }

        /// <summary>
        /// Gets the root folder.
        /// </summary>
        public StorageFolder RootFolder { get; }

        /// <summary>
        /// Gets the full path of the root folder.
        /// </summary>
        public string FullFolderPath => this.RootFolder.Path;

        /// <summary>
        /// Gets the root of the storage type.
        /// </summary>
        public static RootStorage GetStorage(StorageType storageType)
        {
            // Any value other than Roaming and Resources, Local included, maps to the
            // application's local folder.
            switch (storageType)
            {
                case StorageType.Roaming:
                    return new RootStorage(ApplicationData.Current.RoamingFolder);
                case StorageType.Resources:
                    // The installed location is the package folder, which the Resources value
                    // documents as read only.
                    return new RootStorage(Package.Current.InstalledLocation);
                default:
                    return new RootStorage(ApplicationData.Current.LocalFolder);
            }
        }
    }
}
