/*
 * Declares event data: a PromotionEventType together with an untyped argument object.
 */
using PromotionService.Models;

namespace PromotionService.Interfaces
{
	public interface IPromotionEventArgs
	{
		PromotionEventType EventType { get; }

		object Argument { get; }
	}
}
