/*
 * Subclass of BaseMessageEventArgs with no members of its own.
 */
using PromotionService.Interfaces;

namespace PromotionService.Models.EventArgs
{
	public class RateMessageEventArgs : BaseMessageEventArgs
	{
		/// <summary>
		/// The one-argument form passes a null argument to the base.
		/// </summary>
		public RateMessageEventArgs(PromotionEventType eventType) : this(eventType, null)
		{
		}

		public RateMessageEventArgs(PromotionEventType eventType, object argument) : base(eventType, argument)
		{
		}
	}
}
