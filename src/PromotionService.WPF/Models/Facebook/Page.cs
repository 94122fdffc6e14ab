/*
 * Maps a Facebook page object, keeping every field except the id as plain text.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	[DataContract]
	public class Page
	{
		[DataMember(Name = "id")]
		public long Id { get; set; }

		[DataMember(Name = "about")]
		public string About { get; set; }

		/// <summary>
		/// The bio key fills Biography.
		/// </summary>
		[DataMember(Name = "bio")]
		public string Biography { get; set; }
		/// <summary>
		/// Birthday and current location are kept as raw strings, with no date or place parsing.
		/// </summary>
		[DataMember(Name = "birthday")]
		public string Birthday { get; set; }
		[DataMember(Name = "current_location")]
		public string CurrentLocation { get; set; }

		[DataMember(Name = "description")]
		public string Description { get; set; }

		[DataMember(Name = "link")]
		public string Link { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }
	}
}
