namespace CommonToolkit.Core.FileSystem
{
    /// <summary>
    /// Ways to open a file.
    /// </summary>
    public enum FileMode
    {
        /// <summary>Creates a new file; fails when it exists.</summary>
        CreateNew,

        /// <summary>Creates a file, replacing an existing one.</summary>
        Create,

        /// <summary>Opens an existing file.</summary>
        Open,

        /// <summary>Opens a file, creating it when missing.</summary>
        OpenOrCreate,

        /// <summary>Opens an existing file and empties it.</summary>
        Truncate,

        /// <summary>Opens a file, creating it when missing, at its end.</summary>
        Append,

        /// <summary>Opens an existing file; a missing file or folder gives no stream instead of an error.</summary>
        OpenOrCreateReadonly
    }
}
