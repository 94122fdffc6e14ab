/*
 * Merges a teaser response with the teaser list cached under a key, and rewrites the response in
 * place. ProcessResponse reads the cache first. On a failed response, ProcessOfflineMode
 * substitutes the cached teasers. On success, ProcessOnlineMode drops deleted or
 * no-longer-cacheable teasers and updates or appends the cacheable ones. It writes the list back
 * only when it changed, then returns cached plus uncached teasers sorted by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CommonToolkit.Core.Storage;
using PromotionService.Models;
using PromotionService.DataAccess;
using PromotionService.Interfaces;

namespace PromotionService.Providers
{
    internal class TeaserCacher : ICacher<CompositeTeaserResponse>
    {
        public async Task ProcessResponse(Response<CompositeTeaserResponse> response, string cacheKey)
        {
            var existingCache = await CacheProvider.Instance.ReadFromCacheAsync<List<Teaser>>(cacheKey);
            
            if (response.HasError)
            {
                ProcessOfflineMode(response, existingCache);
            }
            else
            {
                await ProcessOnlineMode(response, existingCache, cacheKey).ConfigureAwait(false);
			}
        }
        private static void ProcessOfflineMode(Response<CompositeTeaserResponse> response, List<Teaser> existingCache)
        {
            // Cached teasers carry no Xaml, so the substituted responses have only Teaser set.
            // With a missing or empty cache the error response is left as is and marked Network.
            if (existingCache != null && existingCache.Any())
            {
                var activeFromCache = existingCache.Select(teaser => new TeaserResponse { Teaser = teaser });

                response.Result = new CompositeTeaserResponse();
                response.Result.ActiveTeasers.AddRange(activeFromCache);
                response.ResultAccessMode = DataAccessMode.Inner;
            }
            else
            {
                response.ResultAccessMode = DataAccessMode.Network;
            }
        }

        private static async Task ProcessOnlineMode(Response<CompositeTeaserResponse> response, List<Teaser> existingCache, string cacheKey)
        {
            response.ResultAccessMode = DataAccessMode.Network;
            existingCache = existingCache ?? new List<Teaser>();

            var uncachedTeasers = response.Result.ActiveTeasers.Where(teaser => teaser.Teaser.CacheSettings.IsNeedCache == false).ToList();
            // Teasers that now ask not to be cached are treated like deletions, so any earlier
            // cached copy of them is removed.
            var deletedTeasers = response.Result.DeletedTeasers.Concat(uncachedTeasers).ToList();

            var activeTeasers = response.Result.ActiveTeasers.Where(teaser => teaser.Teaser.CacheSettings.IsNeedCache).ToList();
            
            var isNeedForCache = existingCache.RemoveAll(item => deletedTeasers.Any(teaser => teaser.Teaser.Id == item.Id)) > 0;
            // Xaml is not stored in the cache, so each kept entry starts with an empty template at
            // the same index as in existingCache. A matching active teaser then fills it in.
            var xamlTemplates = new List<string>(existingCache.Select(cache => string.Empty));

            foreach (var teaserResponse in activeTeasers)
            {
                var wasFound = false;
                for (int i = 0; i < existingCache.Count; i++)
                { 
                    if (existingCache[i].Id == teaserResponse.Teaser.Id)
                    {
                        teaserResponse.Teaser.Condition = Condition.Updated;
                        existingCache[i] = teaserResponse.Teaser;
                        xamlTemplates[i] = teaserResponse.Xaml;
                        isNeedForCache = true;
                        wasFound = true;
                        break;
                    }
                }
                if (!wasFound)
                {
                    isNeedForCache = true;
                    teaserResponse.Teaser.Condition = Condition.Added;
                    existingCache.Add(teaserResponse.Teaser);
                    xamlTemplates.Add(teaserResponse.Xaml);
                }
            }

            // Example: cache [A,B,C], B deleted, A and D cacheable, E not cacheable. B is removed,
            // A becomes Updated, D Added, and [A,C,D] is written. The result is A, C with empty
            // Xaml, D and E, ordered by Id.
            if (isNeedForCache)
            {
                await CacheProvider.Instance.WriteIntoCacheAsync<List<Teaser>>(cacheKey, existingCache).ConfigureAwait(false);
            }

            response.Result.ActiveTeasers.Clear();
            response.Result.ActiveTeasers.AddRange(existingCache.Zip
                (
                    xamlTemplates,
                    (teaser, xaml) => new TeaserResponse { Teaser = teaser, Xaml = xaml }
                )
                .Concat(uncachedTeasers)
                .OrderBy(teaser => teaser.Teaser.Id)
                .ToList());
        }
    }
}
