/*
 * Stores objects as JSON files through whichever IFileSystemProvider is bound, and stores simple
 * values in the Windows local settings container.
 */
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Serialization;
using Windows.Storage;

namespace CommonToolkit.Core.Storage
{
    /// <summary>
    /// Keeps objects as JSON in files of the bound <see cref="IFileSystemProvider"/> and values in the local settings.
    /// </summary>
    public class StorageProvider : IStorageProvider
    {
        private readonly JsonSerializer serializer = new JsonSerializer();

        /// <summary>
        /// The provider is resolved on every access, so a later Bind of IFileSystemProvider takes
        /// effect here.
        /// </summary>
        private IFileSystemProvider FileSystemProvider => CommonFactory.GetInstance<IFileSystemProvider>();

        /// <inheritdoc />
        public async Task<T> ReadFromFileAsync<T>(string fileName)
        {
            var result = default(T);

            // OpenOrCreateReadonly yields a null stream for a missing file or folder, and using
            // accepts a null.
            using (var stream = await this.FileSystemProvider.OpenFileAsync(fileName, FileMode.OpenOrCreateReadonly).ConfigureAwait(false))
            {
                // An empty file also reads as default(T) instead of reaching the deserializer.
                if (stream != null && stream.Length > 0)
                {
                    result = this.serializer.Deserialize<T>(stream);
                }
            }

            return result;
        }

        /// <inheritdoc />
        public async Task WriteToFileAsync<T>(string fileName, T value)
        {
            // Create replaces the file, so a shorter new value leaves no old bytes behind.
            using (var stream = await this.FileSystemProvider.OpenFileAsync(fileName, FileMode.Create).ConfigureAwait(false))
            {
                this.serializer.Serialize(stream, value);
            }
        }

        /// <inheritdoc />
        public T ReadFromSettings<T>(string key)
        {
            // A missing key, which gives null, or a value of another type reads as default(T). For
            // example, a stored int read as string gives null.
            return ApplicationData.Current.LocalSettings.Values[key] is T value ? value : default(T);
        }

        /// <inheritdoc />
        public void WriteToSettings<T>(string key, T value)
        {
            ApplicationData.Current.LocalSettings.Values[key] = value;
        }

        /// <inheritdoc />
        public void DeleteFromSetting(string key)
        {
            ApplicationData.Current.LocalSettings.Values.Remove(key);
        }
    }
}
