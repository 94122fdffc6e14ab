/*
 * Holds a versioned set of message responses, split into active and deleted lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class CompositeMessageResponse
	{
		/// <summary>
		/// Both lists start empty, so code that builds this object can add to them even though the
		/// setters are private.
		/// </summary>
		public CompositeMessageResponse()
		{
			ActiveMessages = new List<MessageResponse>();
			DeletedMessages = new List<MessageResponse>();
		}

		[DataMember]
		public List<MessageResponse> ActiveMessages { get; private set; }

		[DataMember]
		public List<MessageResponse> DeletedMessages { get; private set; }

		[DataMember]
		public long MessageVersion { get; set; }
	}
}
