/*
 * Lists four services with values zero to three; this is not a flags enum.
 */
namespace PromotionService.Models
{
	public enum PromotionServices
	{
		UpdateMessage,
		RateMessage,
		SystemMessage,
		Teaser
	}
}
