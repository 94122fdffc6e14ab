using System.IO;
using System.Threading.Tasks;

namespace CommonToolkit.Core.FileSystem
{
    /// <summary>
    /// Gives access to the application's files.
    /// </summary>
    public interface IFileSystemProvider
    {
        /// <summary>
        /// Gets the full path of the application's local folder.
        /// </summary>
        string LocalStartPath { get; }

        /// <summary>
        /// Opens the file at the path in the given mode.
        /// </summary>
        Task<Stream> OpenFileAsync(string filePath, FileMode mode);

        /// <summary>
        /// Deletes the file at the path.
        /// </summary>
        Task<bool> DeleteFileAsync(string filePath);
    }
}
