using System.Threading.Tasks;
using PromotionService.DataAccess;

namespace PromotionService.Interfaces
{
	/// <summary>
	/// Keeps responses for offline use and fills failed responses from what it kept.
	/// </summary>
	internal interface ICacher<T>
	{
		/// <summary>
		/// Runs after every request made through GetResponseAsync. cacheKey selects the stored
		/// entry.
		/// </summary>
		Task ProcessResponse(Response<T> response, string cacheKey);
	}
}
