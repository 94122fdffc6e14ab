/*
 * Stores push state: a last channel update value as a long and a disabled flag.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class PushSettings
	{
		[DataMember(Name = "last_channel_update")]
		public long LastChannelUpdate { get; set; }

		[DataMember(Name = "is_disabled")]
		public bool IsDisabled { get; set; }
	}
}
