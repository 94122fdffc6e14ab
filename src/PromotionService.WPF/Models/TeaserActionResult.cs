/*
 * Has two members, Delay and MarkAsClosed, with values zero and one.
 */
namespace PromotionService.Models
{
	public enum TeaserActionResult
	{
		Delay,
		MarkAsClosed
	}
}
