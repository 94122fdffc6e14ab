/*
 * Lists four teaser action kinds, with implicit values zero to three.
 */
namespace PromotionService.Models
{
	public enum TeaserActionType
	{
		CloseTeaser,
		FinancialTransaction,
		Link,
		NavigateToPage
	}
}
