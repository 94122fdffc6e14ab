/*
 * Event data with a promotion event type and an untyped argument, both fixed at construction; the
 * Rate, System and Update message event classes derive from it.
 */
using System;
using PromotionService.Interfaces;

namespace PromotionService.Models.EventArgs
{
	public class BaseMessageEventArgs : System.EventArgs, IPromotionEventArgs
	{
		public BaseMessageEventArgs(PromotionEventType eventType, object argument)
		{
			EventType = eventType;
			Argument = argument;
		}

		public PromotionEventType EventType { get; }
		public object Argument { get; }
	}
}
