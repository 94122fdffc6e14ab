/*
 * Pairs a delay type with a string argument; Type is serialized under the name DelayType.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class DelaySettings
	{
		[DataMember(Name = "DelayType")] public DelayType Type { get; set; }

		[DataMember(Name = "Argument")] public string Argument { get; set; }
	}
}
