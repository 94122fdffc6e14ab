/*
 * Finds the target platform version that the installed package declares for the current device
 * family, and caches it. GetTargetVersion reads AppxManifest.xml from the install folder and walks
 * the TargetDeviceFamily entries under Dependencies. It prefers the entry whose name matches the
 * running device family and falls back to the Windows.Universal entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.System.Profile;
using PromotionService.Helpers;

namespace PromotionService.Providers
{
    internal class TargetAppVersionProvider
    {
        private const string AppManifestFileName = "AppxManifest.xml";
        private const string UniversalDeviceFamilyName = "Windows.Universal";
        private const string PackageNamespace = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
        private const string DependenciesNodeName = "Dependencies";
        private const string TargetDeviceFamilyNodeName = "TargetDeviceFamily";

        /// <summary>
        /// Stays null while no version has been found, so each later call repeats the manifest
        /// lookup until one succeeds.
        /// </summary>
        private string targetAppVersion;

        // Singleton
        public static TargetAppVersionProvider Instance => Singleton<TargetAppVersionProvider>.Instance;

        public async Task<string> GetTargetVersion()
        {
            if (targetAppVersion == null)
            {
                string uwpVersion = null;
                string universalVersion = null;
                try
                {
                    var file = await Package.Current.InstalledLocation.GetFileAsync(AppManifestFileName);
                    var fileText = await FileIO.ReadTextAsync(file);
                    var xml = XDocument.Parse(fileText);
                    var packageNamespace = (XNamespace)PackageNamespace;
                    // First() throws when the manifest has no Dependencies element, and the catch
                    // below then leaves both versions null.
                    var dependenciesNode = xml.Descendants(packageNamespace + DependenciesNodeName).First();

                    var deviceFamilyVersion = AnalyticsInfo.VersionInfo.DeviceFamily;

                    foreach (var dependencyItem in dependenciesNode.Elements())
                    {
                        if (dependencyItem.Name?.LocalName == TargetDeviceFamilyNodeName)
                        {
                            // The first attribute is read as the family name and the last one as
                            // the version. Example: on Windows.Desktop, with Windows.Universal
                            // listed before Windows.Desktop, the universal version is kept as a
                            // fallback and the desktop entry sets uwpVersion and ends the loop.
                            if (dependencyItem.FirstAttribute.Value == deviceFamilyVersion)
                            {
                                uwpVersion = dependencyItem.LastAttribute.Value;
                                break;
                            }
                            else if (dependencyItem.FirstAttribute.Value == UniversalDeviceFamilyName)
                            {
                                universalVersion = dependencyItem.LastAttribute.Value;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // An exact family match wins. Otherwise the universal version is used, which may
                // be null.
                targetAppVersion = string.IsNullOrEmpty(uwpVersion) ? universalVersion : uwpVersion;
            }
            return targetAppVersion;
        }
    }
}
