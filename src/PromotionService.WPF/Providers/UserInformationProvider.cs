/*
 * Keeps a per-device identity, a UserInformation holding a DeviceId, in a JSON file named
 * Identity.pid inside a Documents subfolder, with a copy as a Guid in local app settings. On WPF
 * the file is reached through System.IO, otherwise through the Windows storage API.
 * UpdateApplicationDataAsync loads the file and, if it yields nothing, rebuilds the identity from
 * settings or a new Guid and writes it back. It then copies the DeviceId into settings. The loaded
 * identity is held in a field, so later calls reuse it without rereading the file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Windows.Storage;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.Serialization;
using CommonToolkit.Core.DependencyInjection.Factory;
using PromotionService.Helpers;
using PromotionService.Models;
using PromotionService.Models.Local;

namespace PromotionService.Providers
{
    internal class UserInformationProvider
    {
        private const string UserInfoFileName = "Identity.pid";
        private const string SubfolderName = "Promote Application Data";
        private const string DeviceIdSettingsKey = "DeviceId";

        private readonly IApplicationInfo applicationInfo = CommonFactory.GetInstance<IApplicationInfo>();
        private static readonly StorageFolder SharedFolder = KnownFolders.DocumentsLibrary;
        /// <summary>
        /// Null until loaded or created. Once set, GetUserInformationAsync returns it without
        /// touching the file again.
        /// </summary>
        private UserInformation userInformation;

        // Singleton
        public static UserInformationProvider Instance => Singleton<UserInformationProvider>.Instance;

        /// <summary>
        /// True only when the settings value exists and is a Guid. A value of any other type counts
        /// as absent.
        /// </summary>
        public bool IsDataExist()
        {
            var isDataExist = false;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(DeviceIdSettingsKey, out var result))
            {
                isDataExist = result is Guid;
            }
            return isDataExist;
        }

        /// <summary>
        /// Removes only the settings copy. The identity file and the held userInformation are left
        /// unchanged.
        /// </summary>
        public void ClearLocalData()
        {
            if (ApplicationData.Current.LocalSettings.Values.ContainsKey(DeviceIdSettingsKey))
            {
                ApplicationData.Current.LocalSettings.Values.Remove(DeviceIdSettingsKey);
            }
        }

        public async Task UpdateApplicationDataAsync()
        {
            await GetUserInformationAsync().ConfigureAwait(false);
            // Null here means no file could be opened, the file was empty, or its content failed
            // to deserialize.
            if (userInformation == null)
            {
                // The settings copy lets the identity survive loss of the file. A new Guid is made
                // only when settings hold no Guid either.
                if (!TryToGenerateUserInformationFromSettings())
                {
                    userInformation = new UserInformation
                    {
                        DeviceId = Guid.NewGuid(),
                    };
                }
                await RewriteUserInformationAsync().ConfigureAwait(false);
            }

            // Runs on every call, so settings end up holding the DeviceId in use, whether it was
            // loaded, restored or newly generated.
            UpdateSettingsInformation();
        }

        public async Task<UserInformation> GetUserInformationAsync()
        {
            if (userInformation == null)
            {
                Stream fileStream = null;
                try
                {
                    if (applicationInfo.PlatformType == PlatformType.WPF)
                    {
                        fileStream = await GetUserInformationFileWpfAsync(false).ConfigureAwait(true);
                    }
                    else
                    {
                        fileStream = await GetUserInformationFileUwpAsync(false).ConfigureAwait(true);
                    }
                }
                catch (Exception)
                {
                }

                if (fileStream != null)
                {
                    using (fileStream)
                    {
                        // Opening for read creates the file when it is missing, so a first run
                        // sees a zero-length stream and leaves userInformation null.
                        if (fileStream.Length != 0)
                        {
                            try
                            {
                                var jsonSerializer = new JsonSerializer();
                                // Registers the same known type that RewriteUserInformationAsync
                                // uses when writing, so reading and writing are configured alike.
                                jsonSerializer.KnownTypes.Add(typeof(InstalledApplication));
                                userInformation = jsonSerializer.Deserialize<UserInformation>(fileStream);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            return userInformation;
        }

        private async Task RewriteUserInformationAsync()
        {
            if (userInformation != null)
            {
                try
                {
                    Stream fileStream;
                    if (applicationInfo.PlatformType == PlatformType.WPF)
                    {
                        fileStream = await GetUserInformationFileWpfAsync(true).ConfigureAwait(true);
                    }
                    else
                    {
                        fileStream = await GetUserInformationFileUwpAsync(true).ConfigureAwait(true);
                    }

                    if (fileStream != null)
                    {
                        using (fileStream)
                        {
                            // Truncating before writing stops a shorter JSON document from leaving
                            // trailing bytes of the old content in the file.
                            fileStream.SetLength(0);
                            var jsonSerializer = new JsonSerializer { KnownTypes = { typeof(InstalledApplication) } };
                            jsonSerializer.Serialize(fileStream, userInformation);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task<Stream> GetUserInformationFileWpfAsync(bool openForWrite)
        {
            Stream fileStream;
            try
            {
                var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), SubfolderName);
                Directory.CreateDirectory(folderPath);
                var filePath = Path.Combine(folderPath, UserInfoFileName);
                var fileAccess = openForWrite ? FileAccess.Write : FileAccess.Read;
                // OpenOrCreate creates the file on first use. FileShare.Read lets other readers
                // open it while this stream is held.
                fileStream = File.Open(filePath, FileMode.OpenOrCreate, fileAccess, FileShare.Read);
            }
            catch (Exception)
            {
                // Throws only when a debugger is attached, and the callers' catch blocks absorb
                // it. Otherwise a null stream is returned.
                HandleSharedFolderException();
                fileStream = null;
            }
            return fileStream;
        }

        private async Task<Stream> GetUserInformationFileUwpAsync(bool openForWrite)
        {
            Stream fileStream = null;
            try
            {
                // OpenIfExists reuses an existing subfolder or file instead of failing, and
                // creates it when missing.
                var subfolder = await SharedFolder.CreateFolderAsync(SubfolderName, CreationCollisionOption.OpenIfExists);
                if (subfolder != null)
                {
                    var profileFile = await subfolder.CreateFileAsync(UserInfoFileName, CreationCollisionOption.OpenIfExists);
                    // NOTE: Although this could be achieved via StorageFile.OpenAsync only, but this way is more appropriate
                    // since it doesn't keeps lock on file when isn't needed
                    if (openForWrite)
                    {
                        fileStream = await profileFile.OpenStreamForWriteAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        fileStream = await profileFile.OpenStreamForReadAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                HandleSharedFolderException();
            }
            return fileStream;
        }

        private static void HandleSharedFolderException()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                throw new FileNotFoundException($"{SubfolderName}");
            }
        }

        private bool TryToGenerateUserInformationFromSettings()
        {
            var result = false;
            var value = ApplicationData.Current.LocalSettings.Values[DeviceIdSettingsKey];
            // Only a stored Guid restores the identity. Any other value leaves userInformation
            // unchanged and returns false.
            if (value is Guid deviceId)
            {
                userInformation = new UserInformation
                {
                    DeviceId = deviceId,
                };
                result = true;
            }

            return result;
        }

        private void UpdateSettingsInformation()
        {
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[DeviceIdSettingsKey] = userInformation.DeviceId;
        }
    }
}
