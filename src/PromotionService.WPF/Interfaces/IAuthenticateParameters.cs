/*
 * Declares a public interface with no members.
 */
namespace PromotionService.Interfaces
{
	public interface IAuthenticateParameters
	{
	}
}
