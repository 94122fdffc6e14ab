/*
 * Configures the shared message module base for update messages through its API link, cache key
 * and message type, with an update action that asks a bound IUpdateProvider to update and does
 * nothing when no such binding exists.
 */
using CommonToolkit.Core.DependencyInjection.Factory;
using PromotionService.Interfaces;
using PromotionService.Models;

namespace PromotionService.Modules
{
	internal class UpdateMessageModule : BaseMessageModule, IUpdateMessageModule
	{
		public UpdateMessageModule()
		{
			ApiAddress = Constants.LinkGetUpdateService;
			CacheKey = Constants.UpdateMessageCacheKey;

			UpdateAction = RedirectToStore;
			MessageType = MessageType.Update;
		}

		public async void RedirectToStore()
		{
			if (CommonFactory.IsBindingExist(typeof(IUpdateProvider)))
			{
				var updateProvider = CommonFactory.GetInstance<IUpdateProvider>();
				await updateProvider.UpdateAsync().ConfigureAwait(false);
			}
		}
	}
}
