/*
 * Keeps the device identity of this installation in two places: a publisher information file
 * reached through IPublisherFileWorker, and the DeviceId setting. UpdateApplicationDataAsync
 * reconciles them. It loads the file first. When the file gives nothing, it rebuilds the
 * information from the stored setting or a new Guid and rewrites the file. Then it always writes
 * the id back to settings. After the first successful load or generation, the information stays in
 * memory and the file is not read again. Access goes through the shared Instance.
 */
using System;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Serialization;
using CommonToolkit.Core.Storage;
using PromotionService.Helpers;
using PromotionService.Interfaces;
using PromotionService.Models;

namespace PromotionService.Providers
{
    internal class PublisherProvider
    {
        /// <summary>
        /// Settings key holding the device Guid as a string.
        /// </summary>
        private const string DeviceIdSettingsKey = @"DeviceId";

        private readonly IStorageProvider storageProvider = CommonFactory.GetInstance<IStorageProvider>();
        private readonly IPublisherFileWorker publisherFileWorker = CommonFactory.GetInstance<IPublisherFileWorker>();

        /// <summary>
        /// Null until a file load or generation succeeds; once set, GetPublisherInformationAsync
        /// returns it without reading the file again.
        /// </summary>
        private PublisherInformation publisherInformation;

        public static PublisherProvider Instance
        {
            get
            {
                return Singleton<PublisherProvider>.Instance;
            }
        }

        /// <summary>
        /// Checks if there is a minimalistic local publisher data to begin work with
        /// </summary>
        /// <returns><c>true</c>, if minimalistic data exists, <c>false</c> otherwise.</returns>
        public bool IsDataExist()
        {
            // Missing, empty or unparseable settings all yield Guid.Empty and therefore false.
            return GetDeviceFromSettings() != Guid.Empty;
        }

        /// <summary>
        /// Cleans all locally saved publisher information.
        /// </summary>
        public void ClearLocalData()
        {
            // Only the settings entry is removed; the publisher file and any information already
            // held in memory stay as they are.
            this.storageProvider.DeleteFromSetting(DeviceIdSettingsKey);
        }

        /// <summary>
        /// Updates the application data.
        /// </summary>
        public async Task UpdateApplicationDataAsync()
        {
            // Fills publisherInformation from the file when possible; the fallbacks below run only
            // when that leaves it null.
            await this.GetPublisherInformationAsync().ConfigureAwait(false);

            if (this.publisherInformation == null)
            {
                // Fallback order is the device id from settings first, then a brand-new Guid, so
                // an id kept in settings survives a lost or unreadable file.
                if (!this.TryToGeneratePublisherInformationFromSettings())
                {
                    this.publisherInformation = new PublisherInformation
                    {
                        DeviceId = Guid.NewGuid(),
                    };
                }

                // The file is rewritten only when its contents could not be loaded, so a valid
                // file is left untouched.
                await this.publisherFileWorker.RewritePublisherInformationAsync(this.publisherInformation);
            }

            // Runs on every path, so the setting ends up holding the same id as the in-memory
            // information.
            this.UpdateSettingsInformation();
        }

        /// <summary>
        /// Gets the publisher information.
        /// </summary>
        /// <returns>The publisher information.</returns>
        public async Task<PublisherInformation> GetPublisherInformationAsync()
        {
            if (this.publisherInformation == null)
            {
                // May be null when the worker cannot open or locate the file, which leaves the
                // information null.
                var fileStream = await this.publisherFileWorker.GetPublisherInformationFileStreamAsync().ConfigureAwait(false);

                if (fileStream != null)
                {
                    using (fileStream)
                    {
                        // A zero-length file, such as one just created by OpenOrCreate, is treated
                        // as having no information.
                        if (fileStream.Length != 0)
                        {
                            try
                            {
                                var serializer = new JsonSerializer();
                                // InstalledApplication is registered as a known type, as in the
                                // file workers' serializers, so reading and writing use the same
                                // type list.
                                serializer.KnownTypes.Add(typeof(InstalledApplication));

                                // Content that fails to deserialize is ignored, so the field stays
                                // null and UpdateApplicationDataAsync regenerates the information
                                // and overwrites the file.
                                this.publisherInformation = serializer.Deserialize<PublisherInformation>(fileStream);
                            }
                            catch (Exception)
                            {
                                // do nothing
                            }
                        }
                    }
                }
            }

            return this.publisherInformation;
        }

        #region Helpers

        private bool TryToGeneratePublisherInformationFromSettings()
        {
            var result = false;

            var deviceId = this.GetDeviceFromSettings();

            if (deviceId != Guid.Empty)
            {
                this.publisherInformation = new PublisherInformation
                {
                    DeviceId = deviceId,
                };

                // True only when settings held a usable Guid; false tells the caller to create a
                // new identity.
                result = true;
            }

            return result;
        }

        private Guid GetDeviceFromSettings()
        {
            var id = Guid.Empty;
            var idString = this.storageProvider.ReadFromSettings<string>(DeviceIdSettingsKey);

            if (!string.IsNullOrEmpty(idString))
            {
                // On a failed parse TryParse sets id to Guid.Empty, which callers read as no
                // stored device.
                Guid.TryParse(idString, out id);
            }

            return id;
        }

        private void UpdateSettingsInformation()
        {
            // Assumes publisherInformation is non-null, which UpdateApplicationDataAsync ensures
            // before calling this.
            this.storageProvider.WriteToSettings(DeviceIdSettingsKey, this.publisherInformation.DeviceId.ToString());
        }

        #endregion        
    }
}
