/*
 * Event data with a promotion event type and an untyped argument, set once in the constructor and
 * read-only afterwards.
 */
using PromotionService.Interfaces;

namespace PromotionService.Models.EventArgs
{
	public class TeaserEventArgs : System.EventArgs, IPromotionEventArgs
	{
		public TeaserEventArgs(PromotionEventType eventType, object argument)
		{
			EventType = eventType;
			Argument = argument;
		}

		public PromotionEventType EventType { get; }
		public object Argument { get; }
	}
}
