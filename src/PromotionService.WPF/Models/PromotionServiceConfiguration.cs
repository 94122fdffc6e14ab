/*
 * Holds the API key, API secret and distributor name, plus two update periods. Key and secret are
 * stored in serialized form as Base64 of their UTF-8 text. Serialization callbacks move them
 * between the encoded private fields and the plain public properties.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using PromotionService.Helpers;

namespace PromotionService.Models
{
    [DataContract]
	public class PromotionServiceConfiguration
	{
		/// <summary>
		/// These private fields carry the Base64 text; code should use ApiKey and ApiSecret
		/// instead.
		/// </summary>
		[DataMember(Name = "api_key")] 
		string encodedApiKey;

		[DataMember(Name = "api_secret")] 
		string encodedApiSecret;

		[IgnoreDataMember]
		public string ApiKey { get; set; }

		[IgnoreDataMember]
		public string ApiSecret { get; set; }


		[DataMember(Name = "distributed_by")] 
		public string DistributedBy { get; set; }

		/// <summary>
		/// True when any one of the three values is null or empty; a key and secret with an empty
		/// DistributedBy still gives true.
		/// </summary>
		[IgnoreDataMember]
		public bool IsEmpty
		{
			get
			{
				return string.IsNullOrEmpty(ApiKey) ||
					string.IsNullOrEmpty(ApiSecret) ||
					string.IsNullOrEmpty(DistributedBy);
			}
		}

		/// <summary>
		/// Runs after reading and decodes each non-empty field. An absent field leaves its property
		/// unchanged, and text that is not valid Base64 throws FormatException.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			if (!string.IsNullOrEmpty(encodedApiSecret))
			{
				var bytes = Convert.FromBase64String(encodedApiSecret);
				ApiSecret = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
			}

			if (!string.IsNullOrEmpty(encodedApiKey))
			{
				var bytes = Convert.FromBase64String(encodedApiKey);
				ApiKey = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Runs before writing. A null or empty property skips encoding, so the field keeps
		/// whatever text it already held.
		/// </summary>
		[OnSerializing]
		internal void OnSerializingMethod(StreamingContext context)
		{
			if (!string.IsNullOrEmpty(ApiSecret))
			{
				var bytes = Encoding.UTF8.GetBytes(ApiSecret);
				encodedApiSecret = Convert.ToBase64String(bytes);
			}

			if (!string.IsNullOrEmpty(ApiKey))
			{
				var bytes = Encoding.UTF8.GetBytes(ApiKey);
				encodedApiKey = Convert.ToBase64String(bytes);
			}
		}

		/// <summary>
		/// Not serialized, so it keeps its 30-day default unless set in code.
		/// </summary>
		[IgnoreDataMember]
		public TimeSpan PurchaseUpdatePeriod { get; set; } = TimeSpan.FromDays(30);

		[DataMember(Name = "push_update_period")]
		public TimeSpan PushUpdatePeriod { get; set; } = TimeSpan.FromDays(7);
	}
}
