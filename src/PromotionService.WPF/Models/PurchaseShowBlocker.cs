/*
 * Pairs a blocker type with a string argument.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class PurchaseShowBlocker
	{
		[DataMember(Name = "Type")] public PurchaseShowBlockerType Type { get; set; }

		[DataMember(Name = "Argument")] public string Argument { get; set; }
	}
}
