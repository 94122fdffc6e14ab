namespace CommonToolkit.Core.FileSystem.UWP
{
    /// <summary>
    /// Roots that a file path can start from.
    /// </summary>
    public enum StorageType
    {
        /// <summary>The application's local folder.</summary>
        Local,

        /// <summary>The application's roaming folder.</summary>
        Roaming,

        /// <summary>The application's installation folder, read only.</summary>
        Resources
    }
}
