/*
 * Extends IModule with an asynchronous attempt to invoke a teaser by event id.
 */
using System.Threading.Tasks;

namespace PromotionService.Interfaces
{
	internal interface ITeaserModule : IModule
	{
		Task TryInvokeTeaserByEvent(string eventId);
	}
}
