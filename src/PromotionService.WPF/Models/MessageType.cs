/*
 * Lists three message kinds, with implicit values zero to two.
 */
namespace PromotionService.Models
{
	public enum MessageType
	{
		Rate,
		Update,
		System
	}
}
