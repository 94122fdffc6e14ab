/*
 * Declares one asynchronous vote attempt that completes with a Boolean result.
 */
using System.Threading.Tasks;

namespace PromotionService.Interfaces
{
	internal interface IVoteProvider
	{
		Task<bool> TryVoteAsync();
	}
}
