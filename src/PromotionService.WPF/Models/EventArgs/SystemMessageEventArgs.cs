/*
 * Subclass of BaseMessageEventArgs with no members of its own.
 */
namespace PromotionService.Models.EventArgs
{
	public class SystemMessageEventArgs : BaseMessageEventArgs
	{
		/// <summary>
		/// The one-argument form passes a null argument to the base.
		/// </summary>
		public SystemMessageEventArgs(PromotionEventType eventType) : this(eventType, null)
		{
		}

		public SystemMessageEventArgs(PromotionEventType eventType, object argument) : base(eventType, argument)
		{
		}
	}
}
