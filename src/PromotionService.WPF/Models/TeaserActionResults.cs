/*
 * Holds three optional action results, one each for tap, close and rate, each stored under its own
 * data name.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class TeaserActionResults
	{
		[DataMember(Name = "TapActionResult")]
		public TeaserActionResult TapActionResult { get; set; }

		[DataMember(Name = "CloseActionResult")]
		public TeaserActionResult CloseActionResult { get; set; }

		[DataMember(Name = "RateActionResult")]
		public TeaserActionResult RateActionResult { get; set; }
	}
}
