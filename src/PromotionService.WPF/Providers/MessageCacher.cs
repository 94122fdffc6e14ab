/*
 * Merges message responses with a stored message list. On a failed request it substitutes the
 * cached messages; on success it updates the cache and rewrites the response's active messages.
 * Messages whose CacheSettings ask for caching are added or replaced by Id and marked Added or
 * Updated, while deleted and non-cacheable messages are removed from the cache, which is written
 * back only if something changed. The resulting active list is the cache plus the non-cacheable
 * messages, ordered by Id.
 */
namespace PromotionService.Providers
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using CommonToolkit.Core.Storage;
    using DataAccess;
    using Interfaces;
    using Models;

    /// <summary>
    ///     Provides methods of caching responses from any request to application messages.
    /// </summary>
    internal class MessageCacher : ICacher<CompositeMessageResponse>
    {
        /// <summary>
        /// The cache is read before the network outcome is checked, since both branches need it.
        /// </summary>
        public async Task ProcessResponse(Response<CompositeMessageResponse> response, string cacheKey)
        {
            var existingCache = await CacheProvider.Instance.ReadFromCacheAsync<List<MessageResponse>>(cacheKey);
            if (response.HasError)
            {
                ProcessOfflineMode(response, existingCache);
            }
            else
            {
                await ProcessOnlineMode(response, existingCache, cacheKey).ConfigureAwait(false);
            }
        }

        /// <summary>
        ///     Processes the offline mode.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="existingCache">The existing cache.</param>
        private static void ProcessOfflineMode(
            Response<CompositeMessageResponse> response,
            List<MessageResponse> existingCache)
        {
            // Cached messages replace the result only when there are some; otherwise the result is
            // left as returned and the mode is set to Network.
            if (existingCache != null && existingCache.Count > 0)
            {
                response.Result = new CompositeMessageResponse();
                response.Result.ActiveMessages.AddRange(existingCache);
                response.ResultAccessMode = DataAccessMode.Inner;
            }
            else
            {
                response.ResultAccessMode = DataAccessMode.Network;
            }
        }

        /// <summary>
        ///     Processes the online mode.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="existingCache">The existing cache.</param>
        private static async Task ProcessOnlineMode(
            Response<CompositeMessageResponse> response,
            List<MessageResponse> existingCache,
            string cacheKey)
        {
            // A missing cache is treated as empty, so on first run every cacheable message is
            // added.
            existingCache = existingCache ?? new List<MessageResponse>();
            response.ResultAccessMode = DataAccessMode.Network;
            var uncachedMessages = response.Result.ActiveMessages.Where(message => !message.CacheSettings.IsNeedCache)
                .ToList();
            // Non-cacheable active messages are treated like deleted ones, so a message that stops
            // needing caching is removed from storage while still shown in this response.
            var deletedMessages =
                response.Result.DeletedMessages.Concat(uncachedMessages).ToList();
            var messagesToCache = response.Result.ActiveMessages.Where(message => message.CacheSettings.IsNeedCache).ToList();

            // Example: the cache holds Ids 1 and 2, and the response deletes 2 and sends cacheable
            // 1 and 3. Id 2 is removed, 1 is replaced and marked Updated, 3 is appended and marked
            // Added, and the cache is written.
            var isChanged = existingCache.RemoveAll(item => deletedMessages.Any(message => message.Id == item.Id)) > 0;
            foreach (var messageResponse in messagesToCache)
            {
                var isCurrentMessageExistInCache = false;
                for (var index = 0; index < existingCache.Count; index++)
                {
                    if (existingCache[index].Id == messageResponse.Id)
                    {
                        // An already cached message is marked Updated each time it is received,
                        // even if unchanged, and this sets isChanged, so the cache is rewritten.
                        messageResponse.Condition = Condition.Updated;
                        existingCache[index] = messageResponse;
                        isChanged = true;
                        isCurrentMessageExistInCache = true;
                        break;
                    }
                }

                if (!isCurrentMessageExistInCache)
                {
                    isChanged = true;
                    messageResponse.Condition = Condition.Added;
                    existingCache.Add(messageResponse);
                }
            }

            if (isChanged)
            {
                await CacheProvider.Instance.WriteIntoCacheAsync(cacheKey, existingCache).ConfigureAwait(false);
            }

            // The response list is rebuilt from the merged cache, so cached messages the server
            // did not send this time still appear.
            response.Result.ActiveMessages.Clear();
            response.Result.ActiveMessages.AddRange(
                existingCache.Concat(uncachedMessages).OrderBy(message => message.Id).ToList());
        }
    }
}
