/*
 * Subclass of BaseMessageEventArgs with no members of its own.
 */
using System;
using PromotionService.Interfaces;

namespace PromotionService.Models.EventArgs
{
	public class UpdateMessageEventArgs : BaseMessageEventArgs
	{
		/// <summary>
		/// The one-argument form passes a null argument to the base.
		/// </summary>
		public UpdateMessageEventArgs(PromotionEventType eventType) : this(eventType, null)
		{
		}

		public UpdateMessageEventArgs(PromotionEventType eventType, object argument)
			: base(eventType, argument)
		{
		}
	}
}
