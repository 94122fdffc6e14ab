/*
 * Lists three delay kinds, with implicit values zero to two.
 */
namespace PromotionService.Models
{
	public enum DelayType
	{
		Instant,
		AfterLaunchCount,
		AfterApplicationEvent
	}
}
