/*
 * Event data with a promotion event type and an optional untyped argument, both read-only after
 * construction.
 */
using PromotionService.Interfaces;

namespace PromotionService.Models.EventArgs
{
	public class PushEventArgs : System.EventArgs, IPromotionEventArgs
	{
		/// <summary>
		/// Argument is null when only the event type is given.
		/// </summary>
		public PushEventArgs(PromotionEventType eventType) : this(eventType, null)
		{
		}

		public PushEventArgs(PromotionEventType eventType, object argument)
		{
			Argument = argument;
			EventType = eventType;
		}

		public PromotionEventType EventType { get; }
		public object Argument { get; }
	}
}
