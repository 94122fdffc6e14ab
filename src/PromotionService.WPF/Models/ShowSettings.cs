/*
 * Pairs a show type and argument with an optional purchase blocker.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class ShowSettings
	{
		[DataMember(Name = "Type")] public ShowType Type { get; set; }

		[DataMember(Name = "Argument")] public string Argument { get; set; }

		[DataMember(Name = "PurchaseShowBlocker")] public PurchaseShowBlocker PurchaseShowBlocker { get; set; }
	}
}
