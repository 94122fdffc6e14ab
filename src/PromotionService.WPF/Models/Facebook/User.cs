/*
 * Maps a Facebook user profile from snake_case JSON keys. Simple fields are strings, numbers and
 * flags. Nested parts reuse AgeRange, CoverPhoto, Page, Experience, EducationExperience and
 * WorkExperience. Because significant_other and the with lists refer back to User, the shape can
 * nest.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models.Facebook
{
	[DataContract]
	public class User
	{
		[DataMember(Name = "id")] public long Id { get; set; }

		[DataMember(Name = "name")] public string Name { get; set; }

		/// <summary>
		/// Only the lower age bound exists on AgeRange.
		/// </summary>
		[DataMember(Name = "age_range")] public AgeRange AgeRange { get; set; }

		[DataMember(Name = "birthday")] public string Birthday { get; set; }

		[DataMember(Name = "cover")] public CoverPhoto Cover { get; set; }

		/// <summary>
		/// Every list here has a private setter and no initializer, so each is null on a newly
		/// built object.
		/// </summary>
		[DataMember(Name = "education")] public List<EducationExperience> Education { get; private set; }

		[DataMember(Name = "email")]
		public string Email { get; set; }

		[DataMember(Name = "favorite_athletes")]
		public List<Experience> FavoriteAthletes { get; private set; }

		[DataMember(Name = "favorite_teams")] public List<Experience> FavoriteTeams { get; private set; }

		[DataMember(Name = "first_name")] public string FirstName { get; set; }

		[DataMember(Name = "gender")] public string Gender { get; set; }

		[DataMember(Name = "inspirational_people")]
		public List<Experience> InspirationalPeople { get; private set; }

		/// <summary>
		/// Hometown and location are full Page objects, not strings.
		/// </summary>
		[DataMember(Name = "hometown")] public Page Hometown { get; set; }

		[DataMember(Name = "interested_in")] public List<string> InterestedIn { get; private set; }

		/// <summary>
		/// Both is_verified and verified are mapped, as separate properties.
		/// </summary>
		[DataMember(Name = "is_shared_login")] public bool IsSharedLogin { get; set; }

		[DataMember(Name = "is_verified")] public bool IsVerified { get; set; }

		[DataMember(Name = "languages")] public List<Experience> Languages { get; private set; }
		[DataMember(Name = "last_name")] public string LastName { get; set; }

		[DataMember(Name = "link")]
		public string Link { get; set; }

		[DataMember(Name = "locale")] public string Locale { get; set; }

		[DataMember(Name = "location")] public Page Location { get; set; }

		[DataMember(Name = "middle_name")] public string MiddleName { get; set; }

		[DataMember(Name = "name_format")] public string NameFormat { get; set; }
		[DataMember(Name = "political")] public string Political { get; set; }
		[DataMember(Name = "quotes")] public string Quotes { get; set; }

		[DataMember(Name = "relationship_status")]
		public string RelationshipStatus { get; set; }

		/// <summary>
		/// Refers back to User, so profiles can nest one inside another.
		/// </summary>
		[DataMember(Name = "significant_other")] public User SignificantOther { get; set; }
		[DataMember(Name = "religion")] public string Religion { get; set; }
		[DataMember(Name = "sports")] public List<Experience> Sports { get; private set; }
		/// <summary>
		/// Read as a whole number, so a fractional offset in the data cannot be stored here.
		/// </summary>
		[DataMember(Name = "timezone")] public int Timezone { get; set; }
		[DataMember(Name = "verified")] public bool Verified { get; set; }
		[DataMember(Name = "website")] public string Website { get; set; }
		[DataMember(Name = "work")] public List<WorkExperience> Work { get; private set; }
	}
}
