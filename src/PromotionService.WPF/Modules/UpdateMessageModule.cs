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
			if (CommonToolkit.Core.DependencyInjection.Factory.CommonFactory.IsBindingExist(typeof(IUpdateProvider)))
			{
				var updateProvider = CommonToolkit.Core.DependencyInjection.Factory.CommonFactory.GetInstance<IUpdateProvider>();
				await updateProvider.UpdateAsync().ConfigureAwait(false);
			}
		}
	}
}
