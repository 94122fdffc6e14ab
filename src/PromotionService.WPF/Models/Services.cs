using System;

namespace PromotionService.Models
{
	/// <summary>
	/// Groups of services that the SDK may start.
	/// </summary>
	[Flags]
	public enum Services
	{
		/// <summary>
		/// Values are powers of two so they combine as flags; All equals 3.
		/// </summary>
		Promotions = 1,
		Push = 2,
		All = Promotions | Push
	}
}
