/*
 * Declares a module interface that adds no members to IModule.
 */
namespace PromotionService.Interfaces
{
	internal interface ISystemMessageModule : IModule
	{
	}
}
