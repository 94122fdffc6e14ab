/*
 * Lists thirteen event kinds; the first five repeat ButtonType's names in the same order.
 */
namespace PromotionService.Models
{
	public enum PromotionEventType
	{
		Ok,
		Cancel,
		Rate,
		Close,
		Later,
		TeaserShow,
		TeaserHidden,
		TeaserButtonClick,
		TeaserButtonPurchase,
		TeaserButtonOpenLink,
		TeaserButtonNavigateToPage,
		TeaserButtonRate,
		PushChanged
	}
}
