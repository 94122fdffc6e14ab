using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	/// <summary>
	/// Only the lower bound is mapped. Any other field in the payload is ignored on
	/// deserialization.
	/// </summary>
	[DataContract]
	public class AgeRange
	{
		/// <summary>
		/// Lower bounding age limit
		/// </summary>
		[DataMember(Name = "min")]
		public int Min { get; set; }
	}
}
