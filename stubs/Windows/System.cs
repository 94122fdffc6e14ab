// Stand-in for the Windows Runtime's Windows.System, Windows.Globalization, Windows.Foundation.Metadata and
// Windows.Networking.PushNotifications APIs, answered from this machine (its OS version, culture and region).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Windows.System
{
    /// <summary>
    /// Opens URIs in the apps that handle them. No store app runs here, so each URI is kept in
    /// <see cref="LaunchedUris"/> as if its handler had opened it.
    /// </summary>
    public static class Launcher
    {
        public static List<Uri> LaunchedUris { get; } = new List<Uri>();

        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            lock (LaunchedUris)
            {
                LaunchedUris.Add(uri);
            }

            return Task.FromResult(true);
        }
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class AnalyticsVersionInfo
    {
        public string DeviceFamily => "Windows.Desktop";

        /// <summary>
        /// Gets the OS version packed as four 16-bit parts of one number.
        /// </summary>
        public string DeviceFamilyVersion
        {
            get
            {
                var version = Environment.OSVersion.Version;
                var packed = ((ulong)(uint)version.Major << 48) | ((ulong)(uint)version.Minor << 32) | ((ulong)(uint)Math.Max(version.Build, 0) << 16) | (uint)Math.Max(version.Revision, 0);
                return packed.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        public static string AdvertisingId { get; } = Guid.NewGuid().ToString();
    }

    public static class GlobalizationPreferences
    {
        public static IReadOnlyList<string> Languages => new[] { CultureInfo.CurrentUICulture.Name };
    }
}

namespace Windows.Globalization
{
    public sealed class GeographicRegion
    {
        public string CodeTwoLetter => RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        public static bool IsTypePresent(string typeName)
        {
            return typeof(ApiInformation).Assembly.GetType(typeName) != null;
        }
    }
}

namespace Windows.Networking.PushNotifications
{
    public static class PushNotificationChannelManager
    {
        private static readonly PushNotificationChannel Channel = new PushNotificationChannel("https://notify.windows.example/?token=" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Gets the app's push channel: one channel for the life of this process.
        /// </summary>
        public static Task<PushNotificationChannel> CreatePushNotificationChannelForApplicationAsync()
        {
            return Task.FromResult(Channel);
        }
    }

    public sealed class PushNotificationChannel
    {
        internal PushNotificationChannel(string uri)
        {
            this.Uri = uri;
        }

        public string Uri { get; }
    }
}
