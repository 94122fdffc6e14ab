/*
 * Maps a named Facebook entry with a description, its author and the users tagged with it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	[DataContract]
	public class Experience
	{
		[DataMember(Name = "id")]
		public long Id { get; set; }

		[DataMember(Name = "description")]
		public string Description { get; set; }

		[DataMember(Name = "from")]
		public User From { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Not initialized here, so it is null on a newly built object.
		/// </summary>
		[DataMember(Name = "with")]
		public List<User> With { get; private set; }
	}
}
