/*
 * Builds the HTTP requests for the promotion service by adding a set of X- headers that describe
 * the app, device, user, locale and clock, and by sending through an HMAC signing handler. Header
 * collection starts as a task in the constructor, and SetupRequestAsync awaits that task, so every
 * header is in place before the base Request<T> copies Headers onto the HttpClient. The platform
 * reported by IApplicationInfo picks the branch. UWP reads package, advertising, region, language
 * and OS data from Windows APIs, while WPF reads the entry assembly GUID and .NET runtime values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Windows.Globalization;
using Windows.System.Profile;

using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;

using static PromotionService.Distributor;
using PromotionService.Models.Local;
using PromotionService.Providers;
using PromotionService.DataAccess.HMAC;

namespace PromotionService.DataAccess
{
    /// <summary>
    /// Request use for promotion
    /// </summary>
    internal class PromotionRequest<T> : Request<T>
    {
        /// <summary>
        /// Initialize headers async.
        /// </summary>
        private Task initializeHeadersTask;
        public PromotionRequest()
            : base()
        {
            // The task is started here and not awaited, because constructors cannot await. Any
            // exception thrown while building headers, such as the missing-GUID error on WPF, is
            // stored in the task and surfaces only when SetupRequestAsync awaits it.
            this.initializeHeadersTask = this.InitializeHeadersAsync();
        }

        /// <summary>
        /// Headers is a Dictionary, so each key is added exactly once here, because a second Add
        /// with the same key would throw. Platform-specific headers go first, then the shared ones.
        /// A platform that is neither UWP nor WPF sends no package family name header.
        /// </summary>
        private async Task InitializeHeadersAsync()
        {
            IApplicationInfo appInfo = CommonFactory.GetInstance<IApplicationInfo>();
            if (appInfo.PlatformType == PlatformType.UWP)
            {
                this.SetPackageFamilyNameHeader_UWP();
                this.Headers.Add("X-AdvertisingId", this.GetAdvertisingId());
                // The code before the first incomplete await runs synchronously inside the
                // constructor, and the rest may finish later, which is why the request waits on
                // the stored task.
                this.Headers.Add("X-TargetAppVersion", await TargetAppVersionProvider.Instance.GetTargetVersion());
            }
            else if (appInfo.PlatformType == PlatformType.WPF)
            {
                this.SetPackageFamilyNameHeader_WPF();
            }
            this.Headers.Add("X-Culture", this.GetCulture(appInfo.PlatformType));
            this.Headers.Add("X-Platform", this.GetPlatform());
            this.Headers.Add("X-Application-Version", this.GetApplicationVersion());
            this.Headers.Add("X-User-Id", await this.GetDeviceIdAsync());
            this.Headers.Add("X-OS-Version", this.GetSystemVersion());
            this.Headers.Add("X-Store-Region", this.GetGeographicRegion());
            this.Headers.Add("X-ClientLibrary-Version", this.GetClientLibraryVersion());
            // The offset is written in hours as an invariant-culture number, so +05:30 gives "5.5"
            // and -08:00 gives "-8", always with a dot whatever the user's culture.
            this.Headers.Add("X-TimeZone", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours.ToString(CultureInfo.InvariantCulture));
            // Local time is sent as 14 digits from year to second, with no separators.
            this.Headers.Add("X-Local-DateTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            this.Headers.Add("X-Distributed-By", Configuration.DistributedBy);
            this.Headers.Add("X-OS", Constants.VersionWindows10);
        }
        /// <summary>
        /// Method create HttpClientHandler. This implementation sign request by HMAC hash
        /// </summary>
        protected override HttpClientHandler GetHttpClientHandler()
        {

            // The base class later sets decompression and cookie options on this same handler
            // before wrapping it in HttpClient, so the signing handler must be an
            // HttpClientHandler.
            return new HmacDelegatingHandler(Configuration.ApiKey, Configuration.ApiSecret);
        }

        /// <summary>
        /// Execute request
        /// </summary>
        protected override async Task<Response<T>> SetupRequestAsync()
        {
            // Waits for header collection so that no header is missing when the base class copies
            // Headers to the client.
            await this.initializeHeadersTask;

            return await base.SetupRequestAsync().ConfigureAwait(false);
        }

        private void SetPackageFamilyNameHeader_UWP()
        {
            Headers.Add("X-Package-Family-Name", Windows.ApplicationModel.Package.Current.Id.FamilyName);
        }

        private void SetPackageFamilyNameHeader_WPF()
        {
            // The value comes from the assembly-level GuidAttribute of the entry assembly. Without
            // one the method throws, and that exception stops the request when the header task is
            // awaited.
            object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), true);
            string value = (attributes?.FirstOrDefault() as GuidAttribute)?.Value;
            if (!string.IsNullOrEmpty(value))
            {
                Headers.Add("X-Package-Family-Name", value);
            }
            else
            {
                throw new ArgumentNullException(nameof(GuidAttribute), "You should add \"GuidAttribute\" to \"AssemblyInfo.cs\" file. Like this: \"[assembly: Guid([value])]\"");
            }
        }

        private string GetClientLibraryVersion()
        {
            string version = String.Empty;
            try
            {
                // Reports the version of the assembly that defines Distributor, not the host app's
                // version. Any failure leaves an empty string.
                Version ver = typeof(Distributor).GetTypeInfo().Assembly.GetName().Version;
                if (ver != null)
                {
                    version = ver.ToString();
                }
            }
            catch (Exception)
            {
            }

            return version;
        }

        private async Task<string> GetDeviceIdAsync()
        {
            string result = String.Empty;

            // A null UserInformation yields an empty X-User-Id rather than an error.
            UserInformation userInformation = await UserInformationProvider.Instance.GetUserInformationAsync().ConfigureAwait(false);
            if (userInformation != null)
            {
                result = userInformation.DeviceId.ToString();
            }

            return result;
        }

        private string GetApplicationVersion()
        {
            string appVersion = String.Empty;

            if (CommonFactory.IsBindingExist(typeof(IApplicationInfo)))
            {
                appVersion = CommonFactory.GetInstance<IApplicationInfo>().Version;
            }

            return appVersion;
        }

        private string GetPlatform()
        {
            string platform = String.Empty;

            if (CommonFactory.IsBindingExist(typeof(IApplicationInfo)))
            {
                IApplicationInfo info = CommonFactory.GetInstance<IApplicationInfo>();
                if (info.PlatformType == PlatformType.WPF)
                {
                    platform = Constants.PlatformDesktopWpf;
                }
                else
                {
                    // Device types other than these three leave the platform empty, as does a
                    // missing IApplicationInfo binding.
                    switch (info.DeviceType)
                    {
                        case DeviceType.Desktop:
                            platform = Constants.PlatformDesktop;
                            break;
                        case DeviceType.Mobile:
                            platform = Constants.PlatformMobile;
                            break;
                        case DeviceType.XBox:
                            platform = Constants.PlatformXbox;
                            break;
                    }
                }
            }

            return platform;
        }

        private string GetAdvertisingId()
        {
            string advertizingId = String.Empty;
            try
            {
                // Both catch blocks swallow the error, so a denied or failing lookup sends an
                // empty X-AdvertisingId.
                advertizingId = Windows.System.UserProfile.AdvertisingManager.AdvertisingId;
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }

            return advertizingId;
        }
        private string GetGeographicRegion()
        {
            string region = String.Empty;

            IApplicationInfo appInfo = CommonFactory.GetInstance<IApplicationInfo>();
            // Every platform other than UWP, WPF included, takes the .NET RegionInfo path.
            if (appInfo.PlatformType == PlatformType.UWP)
            {
                region = this.GetRightRegion_UWP();
            }
            else
            {
                region = this.GetRightRegion_WPF();
            }

            return region;
        }

        private string GetRightRegion_WPF()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }

        private string GetRightRegion_UWP()
        {
            string region = String.Empty;
            try
            {
                // If the Windows region lookup throws, the catch falls back to the same RegionInfo
                // value that WPF uses.
                GeographicRegion geoRegion = new GeographicRegion();

                region = geoRegion.CodeTwoLetter;
            }
            catch (Exception)
            {
                region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }

            return region;
        }

        private string GetSystemVersion()
        {
            string version = String.Empty;
            IApplicationInfo appInfo = CommonFactory.GetInstance<IApplicationInfo>();
            if (appInfo.PlatformType == PlatformType.UWP)
            {
                version = this.GetSystemVersion_UWP();
            }
            else
            {
                version = this.GetSystemVersion_WPF();
            }

            return version;
        }
        private string GetSystemVersion_UWP()
        {
            string version = String.Empty;
            string deviceFamilyVersion = String.Empty;
            try
            {
                deviceFamilyVersion = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
            }
            catch (Exception)
            {
            }
            ulong versionNumber = 0;
            if (!String.IsNullOrEmpty(deviceFamilyVersion) && ulong.TryParse(deviceFamilyVersion, out versionNumber))
            {
                ulong major = (versionNumber & 0xFFFF000000000000L) >> 48;
                ulong minor = (versionNumber & 0x0000FFFF00000000L) >> 32;
                ulong build = (versionNumber & 0x00000000FFFF0000L) >> 16;
                ulong revision = versionNumber & 0x000000000000FFFFL;
                version = String.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
            }

            return version;
        }

        private string GetSystemVersion_WPF()
        {
            return Environment.OSVersion.Version.ToString();
        }

        private string GetCulture(PlatformType platform)
        {
            string culture = null;

            if (platform == PlatformType.UWP)
            {
                // Takes the user's first preferred language. When that list is empty, or on any
                // other platform, the current UI culture name is used instead.
                culture = Windows.System.UserProfile.GlobalizationPreferences.Languages.FirstOrDefault();
            }

            return culture ?? CultureInfo.CurrentUICulture.Name;
        }
    }
}
