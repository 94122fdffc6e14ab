/*
 * Pairs an action type, read from the Action key, with a string argument.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class TeaserAction
	{
		[DataMember(Name = "Action")] public TeaserActionType Type { get; set; }

		[DataMember(Name = "Argument")] public string Argument { get; set; }
	}
}
