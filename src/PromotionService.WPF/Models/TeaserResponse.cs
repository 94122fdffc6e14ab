/*
 * Pairs a Teaser with a XAML string.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class TeaserResponse
	{
		[DataMember(Name = "Teaser")] public Teaser Teaser { get; set; }

		[DataMember(Name = "Xaml")] public string Xaml { get; set; }
	}
}
