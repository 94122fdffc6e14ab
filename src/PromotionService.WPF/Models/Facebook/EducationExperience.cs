/*
 * Maps one education entry of a Facebook profile: school, degree, year and concentrations as Page
 * objects, plus linked users and classes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	[DataContract]
	public class EducationExperience
	{
		[DataMember(Name = "id")]
		public long Id { get; set; }

		[DataMember(Name = "type")]
		public string Type { get; set; }


		/// <summary>
		/// Year is read as a Page object, not as a number.
		/// </summary>
		[DataMember(Name = "year")]
		public Page Year { get; set; }
		[DataMember(Name = "school")]
		public Page School { get; set; }

		[DataMember(Name = "degree")]
		public Page Degree { get; set; }

		/// <summary>
		/// No constructor creates these lists, so they are null on a newly built object.
		/// </summary>
		[DataMember(Name = "concentration")]
		public List<Page> Concentration { get; private set; }

		[DataMember(Name = "with")]
		public List<User> With { get; private set; }
		[DataMember(Name = "classes")]
		public List<Experience> Classes { get; private set; }
	}
}
