/*
 * Maps a cover photo object with snake_case keys: id, x and y offsets, and a source string.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	[DataContract]
	public class CoverPhoto
	{
		[DataMember(Name = "id")]
		public long Id { get; set; }

		[DataMember(Name = "offset_x")]
		public double OffsetX { get; set; }

		[DataMember(Name = "offset_y")]
		public double OffsetY { get; set; }

		[DataMember(Name = "source")]
		public string Source { get; set; }
	}
}
