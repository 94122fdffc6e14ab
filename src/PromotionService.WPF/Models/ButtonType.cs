/*
 * Lists five button kinds, with implicit values zero to four.
 */
namespace PromotionService.Models
{
	public enum ButtonType
	{
		Ok,
		Cancel,
		Rate,
		Close,
		Later
	}
}
