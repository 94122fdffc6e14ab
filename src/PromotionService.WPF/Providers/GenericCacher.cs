namespace PromotionService.Providers
{
    using System.Threading.Tasks;
    using CommonToolkit.Core.DependencyInjection.Factory;
    using CommonToolkit.Core.Storage;
    using DataAccess;
    using Interfaces;

    /// <summary>
    /// Provides generic implementation for <see cref="ICacher{T}"/>.
    /// </summary>
    /// <seealso cref="ICacher{T}" />
    internal class GenericCacher<T> : ICacher<T>
    {
        /// <summary>
        /// Processes the response accorind application online status.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="cacheKey">The cache key.</param>
        public async Task ProcessResponse(Response<T> response, string cacheKey)
        {
            var storageProvider = CommonFactory.GetInstance<IStorageProvider>();
            if (response.HasError)
            {
                // On error, Result is replaced by whatever was last cached under cacheKey.
                var result = await storageProvider.ReadFromFileAsync<T>(cacheKey);
                response.Result = result;
                response.ResultAccessMode = DataAccessMode.Inner;
            }
            else
            {
                response.ResultAccessMode = DataAccessMode.Network;
                // A successful network result is saved under cacheKey so that a later failed
                // request with the same key can fall back to it.
                await storageProvider.WriteToFileAsync(cacheKey, response.Result).ConfigureAwait(false);
            }
        }
    }
}
