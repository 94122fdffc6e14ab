/*
 * Pairs a button title with a ButtonType, both under matching data names.
 */
using System;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
    [DataContract]
	public class ModuleButton
	{
		[DataMember(Name = "Title")] public string Title { get; set; }
		[DataMember(Name = "Type")] public ButtonType Type { get; set; }
	}
}
