/*
 * Records an installed package's family name and the last time it was started.
 */
using System;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class InstalledApplication
	{
		[DataMember] public string PackageFamilyName { get; set; }
		[DataMember] public DateTime LastStartDate { get; set; }
	}
}
