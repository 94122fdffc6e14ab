namespace CommonToolkit.Core.FileSystem
{
    /// <summary>
    /// A file found in the application's storage.
    /// </summary>
    public interface ICommonFile
    {
        /// <summary>
        /// Gets the file name.
        /// </summary>
        string Name { get; }
    }
}
