using System;
using System.Runtime.Serialization;
using System.Text;
using PromotionService.Helpers;

namespace PromotionService.Models
{
    [DataContract]
	public class PromotionServiceConfiguration
	{
		[DataMember(Name = "api_key")] 
		string hashedApiKey;

		[DataMember(Name = "api_secret")] 
		string hashedApiSecret;

		[IgnoreDataMember]
		public string ApiKey { get; set; }

		[IgnoreDataMember]
		public string ApiSecret { get; set; }


		[DataMember(Name = "distributed_by")] 
		public string DistributedBy { get; set; }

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

		[OnDeserialized]
		internal void OnDesertialized(StreamingContext context)
		{
			if (!string.IsNullOrEmpty(hashedApiSecret))
			{
				var hash2 = Convert.FromBase64String(hashedApiSecret);
				ApiSecret = Encoding.UTF8.GetString(hash2, 0, hash2.Length);
			}

			if (!string.IsNullOrEmpty(hashedApiKey))
			{
				var hash2 = Convert.FromBase64String(hashedApiKey);
				ApiKey = Encoding.UTF8.GetString(hash2, 0, hash2.Length);
			}
		}

		[OnSerializing]
		internal void OnSerializingMethod(StreamingContext context)
		{
			if (!string.IsNullOrEmpty(ApiSecret))
			{
				var hash = Encoding.UTF8.GetBytes(ApiSecret);
				hashedApiSecret = Convert.ToBase64String(hash);
			}

			if (!string.IsNullOrEmpty(ApiKey))
			{
				var hash = Encoding.UTF8.GetBytes(ApiKey);
				hashedApiKey = Convert.ToBase64String(hash);
			}
		}

		[IgnoreDataMember]
		public TimeSpan PurchaseUpdatePeriod { get; set; } = TimeSpan.FromDays(30);

		[DataMember(Name = "push_update_period")]
		public TimeSpan PushUpdatePeriod { get; set; } = TimeSpan.FromDays(7);
	}
}
