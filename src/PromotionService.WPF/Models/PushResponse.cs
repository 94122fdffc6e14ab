/*
 * Maps push setup data: an access string, a hub name and a list of tags.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class PushResponse
	{
		[DataMember(Name = "ListenAccessString")]
		public string ListenAccessString { get; set; }

		[DataMember(Name = "HubName")]
		public string HubName { get; set; }

		/// <summary>
		/// Not initialized here, so Tags is null on a newly built object.
		/// </summary>
		[DataMember(Name = "Tags")]
		public Collection<string> Tags { get; private set; }
	}
}
