/*
 * Lists five show kinds, with implicit values zero to four.
 */
namespace PromotionService.Models
{
	public enum ShowType
	{
		Instant,
		WithDelay,
		OnConcretePage,
		AfterLaunchCount,
		AfterEvent
	}
}
