/*
 * Declares initialization with a configuration alone or with a Services flags value, plus
 * clearing, background setup and teaser invocation by event name.
 */
using System.Threading.Tasks;
using PromotionService.Models;

namespace PromotionService.Interfaces
{
	public interface IDistributor
	{
		Task InitializeAsync(PromotionServiceConfiguration configuration);

		Task InitializeAsync(PromotionServiceConfiguration configuration, Services services);

		void ClearInitialize();

		Task TryInvokeTeaserByEvent(string eventName);

		Task InitializeBackgroundAsync();
	}
}
