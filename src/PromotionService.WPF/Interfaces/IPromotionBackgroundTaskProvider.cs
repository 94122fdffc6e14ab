/*
 * Declares registering a push-update background task and unregistering promotion background tasks.
 */
using System.Threading.Tasks;

namespace PromotionService.Interfaces
{
	internal interface IPromotionBackgroundTaskProvider
	{
		void UnregisterPromotionBackgroundTasks();

		Task RegisterPushUpdateBackgroundTaskAsync();
	}
}
