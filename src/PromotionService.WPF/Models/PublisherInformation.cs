/*
 * Stores a device id and the list of applications recorded as installed on it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class PublisherInformation
	{
		public PublisherInformation()
		{
			// The list starts empty, and since its setter is public it can also be replaced
			// wholesale.
			InstalledApplications = new List<InstalledApplication>();
		}

		[DataMember] public Guid DeviceId { get; set; }
		[DataMember] public List<InstalledApplication> InstalledApplications { get; set; }
	}
}
