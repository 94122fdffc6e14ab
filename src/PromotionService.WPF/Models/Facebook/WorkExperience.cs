/*
 * Maps one work entry of a Facebook profile: employer, location and position as Page objects,
 * start and end dates, and the users tagged with it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	[DataContract]
	public class WorkExperience
	{
		[DataMember(Name = "id")]
		public long Id { get; set; }

		[DataMember(Name = "description")]
		public string Description { get; set; }

		[DataMember(Name = "employer")]
		public Page Employer { get; set; }
		/// <summary>
		/// Both dates stay as raw strings and are never parsed.
		/// </summary>
		[DataMember(Name = "end_date")]
		public string EndDate { get; set; }

		[DataMember(Name = "location")]
		public Page Location { get; set; }

		[DataMember(Name = "position")]
		public Page Position { get; set; }

		[DataMember(Name = "start_date")]
		public string StartDate { get; set; }

		/// <summary>
		/// Not initialized here, so it is null on a newly built object.
		/// </summary>
		[DataMember(Name = "with")]
		public List<User> With { get; private set; }
	}
}
