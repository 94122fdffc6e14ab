/*
 * A data contract with one flag, serialized under the name IsNeedCache.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class CacheSettings
	{
		[DataMember(Name = "IsNeedCache")] public bool IsNeedCache { get; set; }
	}
}
