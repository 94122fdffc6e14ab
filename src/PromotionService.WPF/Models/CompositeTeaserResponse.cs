/*
 * Holds a versioned set of teaser responses, split into active and deleted lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class CompositeTeaserResponse
	{
		/// <summary>
		/// Both lists start empty, so code that builds this object can add to them even though the
		/// setters are private.
		/// </summary>
		public CompositeTeaserResponse()
		{
			ActiveTeasers = new List<TeaserResponse>();
			DeletedTeasers = new List<TeaserResponse>();
		}

		[DataMember] public List<TeaserResponse> ActiveTeasers { get; private set; }

		[DataMember] public List<TeaserResponse> DeletedTeasers { get; private set; }

		[DataMember] public long TeaserVersion { get; set; }
	}
}
