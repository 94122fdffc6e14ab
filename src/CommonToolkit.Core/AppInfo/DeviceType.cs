namespace CommonToolkit.Core.AppInfo
{
    /// <summary>
    /// Kinds of device an application can run on.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Values count from 0 in declaration order; reordering changes them.
        /// </summary>
        Desktop,
        Mobile,
        XBox
    }
}
