/*
 * Maps an authentication reply's access_token and expires_in keys to properties.
 */
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class FacebookAuthenticateDetails
	{
		[DataMember(Name = "access_token")]
		public string AccessToken { get; set; }

		/// <summary>
		/// Kept as a long, with no conversion to a time.
		/// </summary>
		[DataMember(Name = "expires_in")]
		public long ExipiredIn { get; set; }
	}
}
