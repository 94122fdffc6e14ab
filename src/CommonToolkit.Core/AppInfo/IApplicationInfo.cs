namespace CommonToolkit.Core.AppInfo
{
    /// <summary>
    /// Describes the running application. The application implements it.
    /// </summary>
    public interface IApplicationInfo
    {
        /// <summary>
        /// Gets the platform the application runs on.
        /// </summary>
        PlatformType PlatformType { get; }

        /// <summary>
        /// Gets the kind of device the application runs on.
        /// </summary>
        DeviceType DeviceType { get; }

        /// <summary>
        /// Gets the application version.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Gets a value indicating whether the application runs for the first time.
        /// </summary>
        bool IsApplicaitionFirstRun { get; }

        /// <summary>
        /// Gets the internal application name.
        /// </summary>
        string ApplicationInternalName { get; }
    }
}
