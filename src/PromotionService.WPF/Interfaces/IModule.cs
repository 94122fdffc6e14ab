/*
 * Declares a module that starts asynchronously and raises action and finished events.
 */
using System;
using System.Threading.Tasks;

namespace PromotionService.Interfaces
{
	internal interface IModule
	{
		event EventHandler<IPromotionEventArgs> OnActionOccurred;

		event EventHandler<EventArgs> Finished;

		Task StartAsync();
	}
}
