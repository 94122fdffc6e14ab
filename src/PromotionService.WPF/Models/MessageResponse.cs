/*
 * Describes one message: id, text, buttons and cache, show and delay settings, all serialized,
 * plus a condition and type that exist only in memory.
 */
using System;
using System.Collections.Generic;
using PromotionService.Helpers;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class MessageResponse
	{
		[DataMember] public int Id { get; set; }
		[DataMember] public string Title { get; set; }
		[DataMember] public string Content { get; set; }
		/// <summary>
		/// No initializer, so this list is null on a newly built object.
		/// </summary>
		[DataMember] public List<ModuleButton> Buttons { get; private set; }
		[DataMember] public CacheSettings CacheSettings { get; set; }
		[DataMember] public ShowSettings ShowSettings { get; set; }
		[DataMember] public DelaySettings DelaySettings { get; set; }

		/// <summary>
		/// Condition and Type are skipped by the serializer, so they hold only values set in code.
		/// </summary>
		[IgnoreDataMember] public Condition Condition { get; set; }

		[IgnoreDataMember] public MessageType Type { get; set; }
	}
}
