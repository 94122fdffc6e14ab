/*
 * Two store-related flags, read from snake_case keys.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class PromoteSettings
	{
		[DataMember(Name = "is_purchase_enabled")]
		public bool IsPurchaseEnabled { get; set; }

		[DataMember(Name = "is_direct_navigation_to_store")]
		public bool IsDirectNavigationToStore { get; set; }
	}
}
