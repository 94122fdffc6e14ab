/*
 * Extends IModule with one asynchronous unregister step and nothing else.
 */
using System.Threading.Tasks;

namespace PromotionService.Interfaces
{
	internal interface IPushModule : IModule
	{
		Task UnregisterAsync();
	}
}
