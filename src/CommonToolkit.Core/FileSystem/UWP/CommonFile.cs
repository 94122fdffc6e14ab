using Windows.Storage;

namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// A file of the Windows Runtime storage.
    /// </summary>
    public class CommonFile : ICommonFile
    {
        private readonly StorageFile file;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonFile"/> class.
        /// </summary>
        public CommonFile(StorageFile file)
        {
            // Name reads through to the wrapped file on each access.
            this.file = file;
        }

        /// <inheritdoc />
        public string Name => this.file.Name;
    }
}
