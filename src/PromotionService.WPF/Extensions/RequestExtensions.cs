/*
 * Builds the full server URL for a relative link by choosing a service prefix, runs the request,
 * and in the caching variant passes the response to a cacher under a cache key. The link-checking
 * methods map the address and then delegate to ExecuteAsync or GetResponseAsync.
 */
using System.Net.Http;
using System.Threading.Tasks;
using PromotionService.DataAccess;
using PromotionService.Interfaces;

namespace PromotionService.Extensions
{
	internal static class RequestExtensions
	{
		internal static async Task<Response<T>> GetResponseWithLinkCheckerAsync<T>(this Request<T> request, string address, string cacheKey, ICacher<T> cacher)
		{
			string rightAddress = GetRightLink(address);

			return await request.GetResponseAsync(rightAddress, cacheKey, cacher).ConfigureAwait(false);
		}

		internal static async Task<Response<T>> GetResponseAsync<T>(this Request<T> request, string address, string cacheKey, ICacher<T> cacher)
		{
			// The cacher receives the response with the cache key right after execution, whether
			// or not the request succeeded, and the same response object is then returned.
			var response = await request.ExecuteAsync(address).ConfigureAwait(false);
			await cacher.ProcessResponse(response, cacheKey).ConfigureAwait(false);

			return response;
		}

		internal static async Task<Response<T>> ExecuteWithLinkCheckerAsync<T>(this Request<T> request, string address)
		{
			var rightAddress = GetRightLink(address);

			return await request.ExecuteAsync(rightAddress).ConfigureAwait(false);
		}

		private static string GetRightLink(string address)
		{
			var prefix = string.Empty;

			// Links in the first group receive PromotePrefix, the push link receives PushPrefix,
			// and any other address keeps an empty prefix.
			switch (address)
			{
				case Constants.LinkRegisterVote:
				case Constants.LinkGetRateService:
				case Constants.LinkGetSystemService:
				case Constants.LinkGetUpdateService:
				case Constants.LinkRegisterUserCache:
				case Constants.LinkGetTeasersService:
				case Constants.LinkRegisterUserTeaserCache:
				case Constants.LinkSaveTeaserActionExecuted:
					prefix = Constants.PromotePrefix;
					break;
				case Constants.PushGetListenInfo:
					prefix = Constants.PushPrefix;
					break;
			}

			// ServerAddressPattern gets the prefix as argument 0 and the relative address as
			// argument 1.
			return string.Format(Constants.ServerAddressPattern, prefix, address);
		}
	}
}
