/*
 * Declares an internal interface with no members.
 */
namespace PromotionService.Interfaces
{
	internal interface IFacebookProvider
	{
	}
}
