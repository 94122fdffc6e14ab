using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;

namespace CommonToolkit.Core.Storage
{
    /// <summary>
    /// Keeps cached objects in the files of the bound <see cref="IStorageProvider"/>.
    /// </summary>
    public class CacheProvider
    {
        /// <summary>
        /// Gets the single instance.
        /// </summary>
        public static CacheProvider Instance { get; } = new CacheProvider();

        /// <summary>
        /// Reads a cached object; a missing one reads as the default value.
        /// </summary>
        public Task<T> ReadFromCacheAsync<T>(string key)
        {
            // The provider is resolved on every call, so the current binding is used; the cache
            // key serves directly as the file name.
            return CommonFactory.GetInstance<IStorageProvider>().ReadFromFileAsync<T>(key);
        }

        /// <summary>
        /// Writes an object into the cache.
        /// </summary>
        public Task WriteIntoCacheAsync<T>(string key, T value)
        {
            return CommonFactory.GetInstance<IStorageProvider>().WriteToFileAsync(key, value);
        }
    }
}
