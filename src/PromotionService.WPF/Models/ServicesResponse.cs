/*
 * Maps a services list and the PromoteSettings that go with it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class ServicesResponse
	{
		/// <summary>
		/// Not initialized here, so it is null on a newly built object.
		/// </summary>
		[DataMember(Name = "services")] public List<PromotionServices> Services { get; private set; }
		[DataMember(Name = "settings")] public PromoteSettings Settings { get; set; }
	}
}
