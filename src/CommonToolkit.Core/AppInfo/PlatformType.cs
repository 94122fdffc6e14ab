namespace CommonToolkit.Core.AppInfo
{
    /// <summary>
    /// Platforms an application can run on.
    /// </summary>
    public enum PlatformType
    {
        /// <summary>
        /// Values count from 0 in declaration order; reordering changes them.
        /// </summary>
        UWP,
        WPF,
        Store
    }
}
